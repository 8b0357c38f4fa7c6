/*
 * Maps a connection type to its packet size in bytes: 20 for Bluetooth, 64 for USB, and 0 for any
 * other type.
 */
namespace Valvavan.SDK.Communication.Device.Exchange
{
    internal sealed class PacketSize
    {
        public static int GetSizeFor(DeviceConnectionType connectionType)
        {
            switch (connectionType)
            {
                case DeviceConnectionType.Bluetooth:
                    return 20;
                case DeviceConnectionType.Usb:
                    return 64;
                default:
                    return 0;
            }
        }
    }
}
