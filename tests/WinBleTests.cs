using System.Collections.Generic;
using Valvavan.SDK.Communication.Interfaces;
using WinBle;
using Windows.Devices.Bluetooth;
using Xunit;

namespace Valvavan.Tests
{
    // J24: WinBleAdapterStateWatcher against the simulated Bluetooth adapter of the Windows.Devices stand-in.
    public class WinBleTests
    {
        [Fact]
        public void AdapterStateFollowsAdapterAndRadio()
        {
            var watcher = new WinBleAdapterStateWatcher(null);
            var changes = new List<BluetoothAdapterState>();
            watcher.AdapterStateChanged += (sender, state) => changes.Add(state);
            watcher.Start();
            Assert.Equal(BluetoothAdapterState.PoweredOff, watcher.AdapterState);

            var first = SimulatedBluetoothAdapter.Add(@"BTH\ADAPTER_1", radioOn: true);
            Assert.Equal(BluetoothAdapterState.PoweredOn, watcher.AdapterState);
            first.SwitchRadio(false);
            Assert.Equal(BluetoothAdapterState.Unknown, watcher.AdapterState);
            first.SwitchRadio(true);

            // another adapter coming and going leaves the one in use alone
            SimulatedBluetoothAdapter.Add(@"BTH\ADAPTER_2", radioOn: false).Remove();
            Assert.Equal(BluetoothAdapterState.PoweredOn, watcher.AdapterState);

            first.Remove();
            Assert.Equal(BluetoothAdapterState.Unknown, watcher.AdapterState);
            // its radio is no longer followed
            first.SwitchRadio(false);
            first.SwitchRadio(true);
            Assert.Equal(BluetoothAdapterState.Unknown, watcher.AdapterState);

            // the next adapter is taken up; with its radio off the state stays Unknown, raising no event
            var next = SimulatedBluetoothAdapter.Add(@"BTH\ADAPTER_3", radioOn: false);
            next.SwitchRadio(true);
            next.Remove();

            var expected = new[]
            {
                BluetoothAdapterState.PoweredOn, BluetoothAdapterState.Unknown, BluetoothAdapterState.PoweredOn,
                BluetoothAdapterState.Unknown, BluetoothAdapterState.PoweredOn, BluetoothAdapterState.Unknown
            };
            Assert.Equal(expected, changes);
        }
    }
}
