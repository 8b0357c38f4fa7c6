namespace WinBle
{
    internal sealed partial class WinBleAdapterStateWatcher
    {
        /// <summary> Unsubscribes from the radio and drops the adapter and radio, so the next adapter found is taken up. </summary>
        private void ClearAdapterReferences()
        {
            if (_bluetoothRadio != null)
                _bluetoothRadio.StateChanged -= BluetoothRadio_StateChanged;

            _bluetoothRadio = null;
            _bluetoothAdapter = null;
        }
    }
}
