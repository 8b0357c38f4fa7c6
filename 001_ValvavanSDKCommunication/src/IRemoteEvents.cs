/*
 * Declares DeviceStateChanged, which carries a DeviceState, for remote device listeners.
 */
using Valvavan.SDK.Communication.Device;
using System;

namespace Valvavan.SDK.Communication
{
    public interface IRemoteEvents
    {
        event EventHandler<DeviceState> DeviceStateChanged;
    }
}
