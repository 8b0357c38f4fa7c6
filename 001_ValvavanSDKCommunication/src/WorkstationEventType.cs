/*
 * Gives workstation event codes with explicit values that skip 0 to 2, 6, 7, 19, 20 and 23 to 30,
 * so events are identified by their numbers, not by declaration order.
 */
namespace Valvavan.SDK.Communication
{
    public enum WorkstationEventType
    {
        // 0-2 dongle
        DeviceConnect = 3,
        DeviceDisconnect = 4,
        DeviceDeleted = 5,
        HESConnected = 8,
        HESDisconnected = 9,
        DonglePlugged = 10,
        DongleUnplugged = 11,
        ComputerLogon = 12,
        ComputerLogoff = 13,
        ComputerLock = 14,
        ComputerUnlock = 15,
        RemoteConnect = 16,
        RemoteDisconnect = 17,
        SoftwareUpdate = 18,
        DeviceLocked = 21,
        DevicePendingUnlock = 22,
        CredentialsUsed_Login = 31,
        CredentialsUsed_Password = 32,
        CredentialsUsed_Otp = 33,
    }
}
