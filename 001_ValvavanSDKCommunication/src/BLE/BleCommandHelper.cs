using Valvavan.SDK.Communication.Device.Exchange;

namespace Valvavan.SDK.Communication.BLE
{
    internal static class BleCommandHelper
    {
        /// <summary>
        /// Control packet that resets one channel of the device: [0, RESET, header],
        /// the channel in bits 5-7 of the header byte, as special packets carry it.
        /// </summary>
        public static HsPacket GetResetPacket(byte channel)
        {
            return new HsPacket(new byte[] { 0, (byte)FwControlCommand.RESET, (byte)(channel << 5) });
        }
    }
}
