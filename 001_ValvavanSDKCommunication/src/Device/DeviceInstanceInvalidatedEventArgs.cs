/*
 * Payload-free event arguments; DeviceManager disconnects the device's connection on this event.
 */
using System;

namespace Valvavan.SDK.Communication.Device
{
    public class DeviceInstanceInvalidatedEventArgs : EventArgs
    {
        public DeviceInstanceInvalidatedEventArgs()
        {
        }
    }
}
