/*
 * Tracks whether the system's Bluetooth radio is on and raises AdapterStateChanged whenever that
 * derived state changes. A DeviceWatcher over the Bluetooth adapter selector reports adapters
 * appearing and disappearing. When an adapter is reported and no radio is held yet, the default
 * adapter and its radio are fetched, and from then on the radio's StateChanged events drive the
 * state. Removal of the tracked adapter resets the state to Unknown, and a failure while fetching
 * also restarts the watcher so adapters are enumerated again. The state starts as PoweredOff until
 * Start is called and the watcher reports an adapter.
 */
using Valvavan.SDK.Communication.Interfaces;
using Valvavan.SDK.Communication.Logging;
using System;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Windows.Devices.Radios;

namespace WinBle
{
    /// <summary> Status checker/watcher of bluetooth adapter. </summary>
    internal sealed partial class WinBleAdapterStateWatcher
    {
        readonly Logger _log;
        private readonly DeviceWatcher _adapterWatcher;
        private BluetoothAdapter _bluetoothAdapter;
        private Radio _bluetoothRadio;
        private bool _isRunning;
        private BluetoothAdapterState _adapterState;

        public BluetoothAdapterState AdapterState
        {
            get { return _adapterState; }
            set
            {
                // Raising only on a real change means repeated Unknown assignments, such as
                // removal followed by a restart, notify subscribers once.
                if (_adapterState != value)
                {
                    _adapterState = value;
                    AdapterStateChanged?.Invoke(this, _adapterState);
                }
            }
        }

        public event EventHandler<BluetoothAdapterState> AdapterStateChanged;

        public WinBleAdapterStateWatcher(ILog log)
        {
            _adapterState = BluetoothAdapterState.PoweredOff;
            _log = new Logger("WinBleAdapterStateWatcher", log);
            _adapterWatcher = DeviceInformation.CreateWatcher(BluetoothAdapter.GetDeviceSelector());
            _adapterWatcher.Added += AdapterWatcher_Added;
            _adapterWatcher.Removed += AdapterWatcher_Removed;
        }

        /// <summary>
        /// Start watcher and update bluetooth adapter status.
        /// </summary>
        public void Start()
        {
            // This guard makes repeated Start calls harmless, and RestartWatcher reads the same
            // flag to decide whether to restart.
            if (!_isRunning)
            {
                _log.WriteLine("Adapter watcher is starting", LogErrorSeverity.Information);
                _isRunning = true;
                _adapterWatcher.Start();
                _log.WriteLine("Adapter watcher started", LogErrorSeverity.Information);
            }
        }

        private async void AdapterWatcher_Added(DeviceWatcher sender, DeviceInformation args)
        {
            _log.WriteLine("Adapter found", LogErrorSeverity.Information);

            // Once a radio is held, further Added events are ignored, so only the first
            // successfully fetched adapter is tracked.
            if (_bluetoothRadio == null)
            {
                try
                {
                    _bluetoothAdapter = await BluetoothAdapter.GetDefaultAsync();
                    if (_bluetoothAdapter != null)
                    {
                        _log.WriteLine("Found default adapter", LogErrorSeverity.Information);
                        _bluetoothRadio = await _bluetoothAdapter.GetRadioAsync();
                        _bluetoothRadio.StateChanged += BluetoothRadio_StateChanged;
                        _log.WriteLine("Subscribed", LogErrorSeverity.Information);
                        _log.WriteLine($"Radio state: {_bluetoothRadio?.State}", LogErrorSeverity.Information);
                    }

                    // Only an On radio maps to PoweredOn. Off, any other radio state, or a missing
                    // default adapter (null radio) all give Unknown.
                    AdapterState = _bluetoothRadio?.State == RadioState.On ? BluetoothAdapterState.PoweredOn : BluetoothAdapterState.Unknown;
                }
                catch (Exception ex)
                {
                    _log.WriteLine("Unexpected error occured while retreiving bluetooth adapter: ", ex, LogErrorSeverity.Error);
                    ClearAdapterReferences();
                    await RestartWatcher();
                }
            }
        }

        private void AdapterWatcher_Removed(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            _log.WriteLine("Adapter removed", LogErrorSeverity.Information);

            // Removal of any adapter other than the tracked one is ignored. With no adapter held,
            // the right side is null and the state is left alone.
            if (args.Id == _bluetoothAdapter?.DeviceId)
            {
                AdapterState = BluetoothAdapterState.Unknown;
                ClearAdapterReferences();
            }
        }

        private void BluetoothRadio_StateChanged(Radio sender, object args)
        {
            _log.WriteLine($"BLE radio state changed to {sender.State}", LogErrorSeverity.Information);
            AdapterState = sender.State == RadioState.On ? BluetoothAdapterState.PoweredOn : BluetoothAdapterState.Unknown;
        }

        private async Task RestartWatcher()
        {
            // Stopping, waiting 500 ms and starting again makes the watcher enumerate adapters
            // anew, so Added fires again and the fetch is retried.
            if (_isRunning)
            {
                _log.WriteLine($"Restarting adapter watcher", LogErrorSeverity.Information);
                _adapterWatcher.Stop();
                AdapterState = BluetoothAdapterState.Unknown;
                await Task.Delay(500);
                _adapterWatcher.Start();
                _log.WriteLine($"Watcher restarted", LogErrorSeverity.Information);
            }
        }
    }
}
