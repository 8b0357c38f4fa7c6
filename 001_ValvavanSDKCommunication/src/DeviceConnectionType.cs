/*
 * Tells whether a device is reached remotely, over Bluetooth or over USB.
 */
namespace Valvavan.SDK.Communication
{
    public enum DeviceConnectionType
    {
        Remote,
        Bluetooth,
        Usb,
    }
}
