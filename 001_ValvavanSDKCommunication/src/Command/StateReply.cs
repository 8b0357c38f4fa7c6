using Valvavan.SDK.Communication.Device;
using Valvavan.SDK.Communication.Device.Exchange;

namespace Valvavan.SDK.Communication.Command
{
    /// <summary>
    /// Reads the state packet (FwControlCommand.STATUS, 0x16) that the device sends on its own:
    /// [0] 0, [1] 0x16, [2] battery (sbyte, percent), [3] RSSI (sbyte, dBm),
    /// [4] access level byte (as byte 44 of DeviceInfoReply: link 0x01, new PIN 0x02, master key 0x04, PIN 0x08, button 0x10, locked 0x80),
    /// [5] lock byte (as byte 45: locked by code 0x40, can unlock 0x20, locked by PIN 0x10, unlock attempts in the low nibble),
    /// [6] PIN byte (as byte 46: minimum PIN length in the high nibble, PIN attempts left in the low nibble),
    /// [7] storage update counter, [8] other connections (sbyte),
    /// [9] button: ButtonPressCode in bits 0-4, in bits 5-7 the channel the press is for (0: every channel).
    /// </summary>
    internal static class StateReply
    {
        public static void GetDeviceState(DeviceState state, byte[] data, int channelNo)
        {
            var packet = new HsPacket(data);
            state.Battery = (sbyte)packet.Battery;
            state.Rssi = packet.Rssi;

            state.AccessLevel = new AccessLevel(data[4]);
            state.IsLockedByCode = (data[5] & 0x40) != 0;
            state.IsLockedByPin = (data[5] & 0x10) != 0;
            state.IsCanUnlock = (data[5] & 0x20) != 0;
            state.UnlockAttemptsRemain = (byte)(data[5] & 0x0f);
            state.PinAttemptsRemain = (byte)(data[6] & 0x0f);

            state.StorageUpdateCounter = data[7];
            state.OtherConnections = (sbyte)data[8];

            state.RawButton = data[9];
            int buttonChannel = data[9] >> 5;
            state.Button = (buttonChannel == 0 || buttonChannel == channelNo)
                ? (ButtonPressCode)(data[9] & 0x1f)
                : ButtonPressCode.None;
        }
    }
}
