// Stand-in for Windows.Devices.Bluetooth (WinRT): BluetoothAdapter with the members WinBle (002) calls, and
// SimulatedBluetoothAdapter, the simulated hardware a caller (e.g. a test) plugs in, unplugs and switches.
// The default adapter is the first present one; WinRT's IAsyncOperation results are Tasks here.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Devices.Radios;

namespace Windows.Devices.Bluetooth
{
    public sealed class BluetoothAdapter
    {
        private const string DeviceSelector = "System.Devices.InterfaceClass:=\"BluetoothAdapter\" AND System.Devices.InterfaceEnabled:=System.StructuredQueryType.Boolean#True";

        private readonly Radio _radio;

        internal BluetoothAdapter(string deviceId, Radio radio)
        {
            DeviceId = deviceId;
            _radio = radio;
        }

        public string DeviceId { get; }

        public static string GetDeviceSelector()
        {
            return DeviceSelector;
        }

        public static Task<BluetoothAdapter> GetDefaultAsync()
        {
            var adapter = SimulatedBluetoothAdapter.Default;
            return Task.FromResult(adapter == null ? null : new BluetoothAdapter(adapter.DeviceId, adapter.Radio));
        }

        public Task<Radio> GetRadioAsync()
        {
            return Task.FromResult(_radio);
        }
    }

    /// <summary> A simulated Bluetooth adapter with its radio. </summary>
    public sealed class SimulatedBluetoothAdapter
    {
        private static readonly object _sync = new object();
        private static readonly List<SimulatedBluetoothAdapter> _present = new List<SimulatedBluetoothAdapter>();

        private readonly DeviceInformation _device;

        private SimulatedBluetoothAdapter(string deviceId, bool radioOn)
        {
            DeviceId = deviceId;
            Radio = new Radio(radioOn ? RadioState.On : RadioState.Off);
            _device = new DeviceInformation(deviceId, BluetoothAdapter.GetDeviceSelector());
        }

        public string DeviceId { get; }

        internal Radio Radio { get; }

        internal static SimulatedBluetoothAdapter Default
        {
            get
            {
                lock (_sync)
                    return _present.FirstOrDefault();
            }
        }

        /// <summary> Plugs in an adapter; started device watchers see it arrive. </summary>
        public static SimulatedBluetoothAdapter Add(string deviceId, bool radioOn)
        {
            var adapter = new SimulatedBluetoothAdapter(deviceId, radioOn);
            lock (_sync)
                _present.Add(adapter);
            SimulatedDevices.Arrive(adapter._device);
            return adapter;
        }

        /// <summary> Unplugs the adapter; started device watchers see it depart. </summary>
        public void Remove()
        {
            bool removed;
            lock (_sync)
                removed = _present.Remove(this);
            if (removed)
                SimulatedDevices.Depart(_device);
        }

        /// <summary> Switches the radio on or off; its StateChanged fires when the state changes. </summary>
        public void SwitchRadio(bool on)
        {
            Radio.SetState(on ? RadioState.On : RadioState.Off);
        }
    }
}
