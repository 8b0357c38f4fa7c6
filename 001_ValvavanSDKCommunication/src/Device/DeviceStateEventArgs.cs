/*
 * Event arguments wrapping a DeviceState that stays fixed once the arguments are constructed.
 */
using System;

namespace Valvavan.SDK.Communication.Device
{
    public class DeviceStateEventArgs : EventArgs
    {
        public DeviceState State { get; }

        public DeviceStateEventArgs(DeviceState state)
        {
            State = state;
        }
    }
}
