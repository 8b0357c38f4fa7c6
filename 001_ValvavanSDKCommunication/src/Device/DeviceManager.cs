/*
 * Keeps, for each connection controller, an observable list of devices. It builds the channel-1
 * device when the coordinator reports a new controller and empties the list when the controller is
 * removed. Additions and removals pass through each list's CollectionChanged handler, which raises
 * DeviceAdded and DeviceRemoved and shuts removed devices down, so every change must go through
 * the collection and not just the dictionary. One lock guards the dictionary and its lists, and
 * Devices returns a flattened copy. Extra channels are added as new devices or remote proxies on
 * the parent's connection, and connection calls are logged and forwarded to the coordinator.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using Valvavan.SDK.Communication.Connection;
using Valvavan.SDK.Communication.Interfaces;
using Valvavan.SDK.Communication.Logging;

namespace Valvavan.SDK.Communication.Device
{
    /// <summary>
    /// Payload naming the device that has just entered a controller's list.
    /// </summary>
    public sealed class DeviceAddedEventArgs : EventArgs
    {
        public DeviceAddedEventArgs(IDevice device)
        {
            Device = device;
        }

        public IDevice Device { get; }
    }

    /// <summary>
    /// Payload naming a device that left a controller's list, raised after its Shutdown(false)
    /// finished.
    /// </summary>
    public sealed class DeviceRemovedEventArgs : EventArgs
    {
        public DeviceRemovedEventArgs(IDevice device)
        {
            Device = device;
        }

        public IDevice Device { get; }
    }

    public sealed class DeviceManager : IDeviceManager
    {
        private readonly Logger _log;
        private readonly ConnectionManagersCoordinator _coordinator;
        /// <summary>
        /// Guards _devicesDictionary and every collection in it; DeviceAdded subscribers run while
        /// this lock is held.
        /// </summary>
        private readonly object _devicesLock = new object();
        /// <summary>
        /// Each list's first entry is the channel-1 device created for that controller; later
        /// entries are extra channels or proxies.
        /// </summary>
        private readonly Dictionary<IConnectionController, ObservableCollection<IDevice>> _devicesDictionary;

        public event EventHandler<DeviceAddedEventArgs> DeviceAdded;
        public event EventHandler<DeviceRemovedEventArgs> DeviceRemoved;

        public IReadOnlyList<IDevice> Devices
        {
            get
            {
                // A new list is built under the lock on every read, so callers get a snapshot that
                // later additions or removals do not change.
                lock (_devicesLock)
                {
                    var allDevices = new List<IDevice>();

                    foreach (var value in _devicesDictionary.Values)
                    {
                      allDevices.AddRange(value);
                    }

                    return allDevices.AsReadOnly();
                }
            }
        }

        public DeviceManager(ConnectionManagersCoordinator managersCoodrinator, ILog log)
        {
            _log = new Logger("DeviceManager", log);

            // Starts empty; entries appear only through the coordinator's ControllerAdded event.
            _devicesDictionary = new Dictionary<IConnectionController, ObservableCollection<IDevice>>();

            _coordinator = managersCoodrinator;
            _coordinator.ControllerAdded += ConnectionManager_ConnectionAdded;
            _coordinator.ControllerRemoved += ConnectionManager_ConnectionRemoved;
        }

        void ConnectionManager_ConnectionAdded(object sender, ControllerAddedEventArgs e)
        {
            lock (_devicesLock)
            {
                // A duplicate report for a known controller is ignored and keeps the existing
                // devices.
                if (!_devicesDictionary.ContainsKey(e.Controller))
                {
                    _log.WriteLine($"Connection added ({e.Controller.Id}), constructing device", LogErrorSeverity.Information);

                    // Main device: channel 1 and curve 0, in the same argument order
                    // AddDeviceChannel uses (connection, channel, EccCurve, log).
                    var device = new Device(e.Controller, 1, 0, _log.Log);
                    _devicesDictionary[e.Controller] = new ObservableCollection<IDevice>();
                    // Hooked before the Add, so adding the main device itself raises DeviceAdded.
                    _devicesDictionary[e.Controller].CollectionChanged += CommandQueue_DevicesCollectionChanged;

                    _devicesDictionary[e.Controller].Add(device);

                    device.DeviceInstanceInvalidated += Device_OnDeviceInstanceInvalidated;
                    device.Connected += Device_OnConnected;

                    // An already connected device is initialized on the thread pool right away,
                    // not on the thread holding the lock; otherwise Connected triggers
                    // VerifyAndInitialize through Device_OnConnected.
                    if (device.IsConnected)
                        Task.Run(device.VerifyAndInitialize);
                }
            }
        }

        async void Device_OnDeviceInstanceInvalidated(object sender, DeviceInstanceInvalidatedEventArgs e)
        {
            var device = sender as IDevice;
            // Asks the coordinator to disconnect this device's connection.
            await _coordinator.Disconnect(device.DeviceConnection);
        }

        async void Device_OnConnected(object sender, EventArgs e)
        {
            var device = sender as IDevice;
            await device.VerifyAndInitialize();
        }

        /// <summary>
        /// Async void. The Add branch runs to the end synchronously. In the Remove branch,
        /// DeviceRemoved fires only after Shutdown(false) completes, possibly after the caller has
        /// returned and released the lock. Replace, Move and Reset actions are ignored.
        /// </summary>
        async void CommandQueue_DevicesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (var addedItem in e.NewItems)
                    {
                        var device = addedItem as IDevice;
                        if (device != null)
                            DeviceAdded?.Invoke(this, new DeviceAddedEventArgs(device));
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (var removedItem in e.OldItems)
                    {
                        var device = removedItem as IDevice;
                        if (device != null)
                        {
                            // Handlers are detached before shutdown so a late Connected or
                            // invalidation no longer reaches the manager.
                            device.DeviceInstanceInvalidated -= Device_OnDeviceInstanceInvalidated;
                            device.Connected -= Device_OnConnected;
                            await device.Shutdown(false);
                            DeviceRemoved?.Invoke(this, new DeviceRemovedEventArgs(device));
                        }
                    }
                    break;
            }
        }

        void ConnectionManager_ConnectionRemoved(object sender, ControllerRemovedEventArgs e)
        {
            lock (_devicesLock)
            {
                if (_devicesDictionary.ContainsKey(e.Controller))
                {
                    _log.WriteLine($"Connection removed ({e.Controller.Id}), removing devices", LogErrorSeverity.Information);

                    // Removes one item at a time from the end. Each RemoveAt raises a Remove
                    // notification, so every device is shut down and announced; Clear would raise
                    // Reset, which the handler ignores.
                    for (int i = _devicesDictionary[e.Controller].Count - 1; i >= 0; i--)
                        _devicesDictionary[e.Controller].RemoveAt(i);

                    // Detached only after the loop, so those removal notifications still get
                    // through.
                    _devicesDictionary[e.Controller].CollectionChanged -= CommandQueue_DevicesCollectionChanged;
                    _devicesDictionary.Remove(e.Controller);
                }
            }
        }

        /// <summary>
        /// Caller must hold _devicesLock. Returns the first device in the list (the channel-1
        /// device), or null for an unknown controller or an empty list.
        /// </summary>
        IDevice TryFindDeviceByController(IConnectionController controller)
        {
            if (_devicesDictionary.TryGetValue(controller, out var devicesCollection))
                return devicesCollection.FirstOrDefault();
            
            return null;
        }

        public IEnumerable<byte> GetAvailableChannels(IDevice device)
        {
            // Channels 1 and 4 are never offered. Of 2, 3, 5 and 6, any channel used by a device
            // with the same SerialNo is dropped: siblings on 1 and 3 leave {2, 5, 6}.
            var availableChannels = new List<byte> { 1, 2, 3, 4, 5, 6 };

            var usedChannels = Devices.Where(d => d.SerialNo == device.SerialNo);
            availableChannels.Remove(1);
            availableChannels.Remove(4);

            // Lazy query over the snapshot taken from Devices; RemoveAll re-runs it for each
            // candidate channel.
            var channelsInUse = usedChannels.Select(d => d.ChannelNo);

            availableChannels.RemoveAll(c => channelsInUse.Contains(c));

            return availableChannels;
        }

        public IDevice AddDeviceChannel(IDevice device, byte channel)
        {
            // A channel already present on the same controller's list is rejected. An unregistered
            // controller makes the dictionary indexer throw KeyNotFoundException. The new device
            // shares the given device's connection and EccCurve.
            _log.WriteLine($"Add channel ({device.Id}, c: {channel})", LogErrorSeverity.Information);

            lock (_devicesLock)
            {
                var alreadyExists = _devicesDictionary[device.DeviceConnection].FirstOrDefault(d => d.ChannelNo == channel);
                if (alreadyExists != null)
                    throw new ValvavanException(ValvavanErrorCode.ChannelAlreadyExists);

                var newDevice = new Device(device.DeviceConnection, channel, device.EccCurve, _log.Log);
                // Raises DeviceAdded through CollectionChanged while the lock is still held.
                _devicesDictionary[device.DeviceConnection].Add(newDevice);
                return newDevice;
            }
        }

        public IRemoteDeviceProxy AddDeviceChannelProxy(IRemoteDeviceProxy deviceProxy, IDevice device, byte channel)
        {
            // Applies the same per-controller channel check as AddDeviceChannel and returns the
            // same proxy instance it was given.
            _log.WriteLine($"Add channel proxy ({device.Id}, c: {channel})", LogErrorSeverity.Information);

            lock (_devicesLock)
            {
                var alreadyExists = _devicesDictionary[device.DeviceConnection].FirstOrDefault(d => d.ChannelNo == channel);
                if (alreadyExists != null)
                    throw new ValvavanException(ValvavanErrorCode.ChannelAlreadyExists);

                // Initialized before insertion, so DeviceAdded subscribers see a proxy that
                // already has its channel.
                deviceProxy.Initialize(channel);
                _devicesDictionary[device.DeviceConnection].Add(deviceProxy);
                return deviceProxy;
            }
        }

        public void RemoveDeviceChannel(IDevice device)
        {
            _log.WriteLine($"Remove channel ({device.Id}, c: {device.ChannelNo})", LogErrorSeverity.Information);

            // Checked before locking; the channel-1 device leaves only when its controller is
            // removed.
            if (device.ChannelNo == 1)
                throw new ArgumentException("Device on the main channel can only be removed by removing connection");
            
            lock (_devicesLock)
            {
                try
                {
                    // For an unknown controller or a device not in the list, nothing changes and
                    // DeviceRemoved is not raised. A ValvavanException with DeviceNotFound is
                    // swallowed; other exceptions propagate.
                    if (_devicesDictionary.ContainsKey(device.DeviceConnection))
                        _devicesDictionary[device.DeviceConnection].Remove(device);
                }
                catch (ValvavanException ex) when (ex.ErrorCode == ValvavanErrorCode.DeviceNotFound)
                { }
            }
        }

        public async Task<IDevice> Connect(ConnectionId connectionId)
        {
            _log.WriteLine($"Connect by id ({connectionId.Id}, provider: {connectionId.IdProvider})", LogErrorSeverity.Information);

            // Returns the channel-1 device of the controller the coordinator connects. Returns
            // null if the coordinator returns null or if ControllerAdded has not yet registered
            // that controller.
            var controller = await _coordinator.Connect(connectionId);

            if (controller != null)
            {
                lock (_devicesLock)
                {
                    return TryFindDeviceByController(controller);
                }
            }

            return null;
        }

        /// <summary>
        /// This and the following methods only log and return the coordinator's task without
        /// awaiting it, so its exceptions surface where the caller awaits.
        /// </summary>
        public Task Disconnect(IConnectionController connection)
        {
            _log.WriteLine($"Disconnect (ctr: {connection.Name})", LogErrorSeverity.Information);
            return _coordinator.Disconnect(connection);
        }

        public Task RemoveConnection(IConnectionController connection)
        {
            _log.WriteLine($"Remove connection (ctr: {connection.Name})", LogErrorSeverity.Information);
            return _coordinator.RemoveConnection(connection);
        }

        public Task DeleteBond(IConnectionController connection)
        {
            _log.WriteLine($"Delete bond (ctr: {connection.Name})", LogErrorSeverity.Information);
            return _coordinator.DeleteBond(connection);
        }

        public Task DeleteBond(ConnectionId connectionId)
        {
            _log.WriteLine($"Delete bond by id ({connectionId})", LogErrorSeverity.Information);
            return _coordinator.DeleteBond(connectionId);
        }
    }
}
