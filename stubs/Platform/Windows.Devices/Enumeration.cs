// Stand-in for Windows.Devices.Enumeration (WinRT): DeviceInformation, DeviceInformationUpdate and DeviceWatcher
// with the members WinBle (002) calls. Devices are not enumerated from the system but from SimulatedDevices,
// the device tree that simulated hardware (see SimulatedBluetoothAdapter) plugs into and out of.
using System.Collections.Generic;
using System.Linq;
using Windows.Foundation;

namespace Windows.Devices.Enumeration
{
    public sealed class DeviceInformation
    {
        internal DeviceInformation(string id, string selector)
        {
            Id = id;
            Selector = selector;
        }

        public string Id { get; }

        /// <summary> The device selector (AQS filter) that this device matches. </summary>
        internal string Selector { get; }

        public static DeviceWatcher CreateWatcher(string aqsFilter)
        {
            return new DeviceWatcher(aqsFilter);
        }
    }

    public sealed class DeviceInformationUpdate
    {
        internal DeviceInformationUpdate(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }

    /// <summary>
    /// Raises Added for every present device that matches its filter when started, then Added and Removed
    /// as matching devices arrive and depart, until stopped.
    /// </summary>
    public sealed class DeviceWatcher
    {
        private readonly string _aqsFilter;

        internal DeviceWatcher(string aqsFilter)
        {
            _aqsFilter = aqsFilter;
        }

        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;

        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;

        public void Start()
        {
            foreach (var device in SimulatedDevices.Watch(this, _aqsFilter))
                Added?.Invoke(this, device);
        }

        public void Stop()
        {
            SimulatedDevices.Unwatch(this);
        }

        internal void OnAdded(DeviceInformation device)
        {
            Added?.Invoke(this, device);
        }

        internal void OnRemoved(DeviceInformation device)
        {
            Removed?.Invoke(this, new DeviceInformationUpdate(device.Id));
        }
    }

    /// <summary> The simulated device tree: present devices and the started watchers that follow it. </summary>
    internal static class SimulatedDevices
    {
        private static readonly object _sync = new object();
        private static readonly List<DeviceInformation> _devices = new List<DeviceInformation>();
        private static readonly Dictionary<DeviceWatcher, string> _watchers = new Dictionary<DeviceWatcher, string>();

        /// <summary> Starts notifying the watcher and returns the present devices that match its filter. </summary>
        public static DeviceInformation[] Watch(DeviceWatcher watcher, string aqsFilter)
        {
            lock (_sync)
            {
                _watchers[watcher] = aqsFilter;
                return _devices.Where(d => d.Selector == aqsFilter).ToArray();
            }
        }

        public static void Unwatch(DeviceWatcher watcher)
        {
            lock (_sync)
                _watchers.Remove(watcher);
        }

        public static void Arrive(DeviceInformation device)
        {
            foreach (var watcher in Change(() => _devices.Add(device), device))
                watcher.OnAdded(device);
        }

        public static void Depart(DeviceInformation device)
        {
            foreach (var watcher in Change(() => _devices.Remove(device), device))
                watcher.OnRemoved(device);
        }

        // Applies the change and returns the watchers to notify; they are raised outside the lock,
        // since handlers call back into the devices.
        private static DeviceWatcher[] Change(System.Action change, DeviceInformation device)
        {
            lock (_sync)
            {
                change();
                return _watchers.Where(w => w.Value == device.Selector).Select(w => w.Key).ToArray();
            }
        }
    }
}
