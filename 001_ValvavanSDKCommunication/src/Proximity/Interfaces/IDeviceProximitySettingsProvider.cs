/*
 * Proximity settings looked up per ConnectionId. There are four integers, for lock and unlock
 * proximity, lock timeout and proximity timeout, and four switches, for lock by proximity and for
 * the unlock modes.
 */
using Valvavan.SDK.Communication.Connection;

namespace Valvavan.SDK.Communication.Proximity.Interfaces
{
    public interface IDeviceProximitySettingsProvider
    {
        int GetLockProximity(ConnectionId connectionId);
        int GetUnlockProximity(ConnectionId connectionId);
        int GetLockTimeout(ConnectionId connectionId);
        int GetProximityTimeout(ConnectionId connectionId);
        bool IsEnabledLockByProximity(ConnectionId connectionId);
        bool IsEnabledUnlock(ConnectionId connectionId);
        bool IsEnabledUnlockByActivity(ConnectionId connectionId);
        bool IsEnabledUnlockByProximity(ConnectionId connectionId);
    }
}
