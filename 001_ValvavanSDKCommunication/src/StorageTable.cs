/*
 * Gives byte identifiers of device storage tables: 33 to 43 in sequence, then WindowsApps at 50
 * after a gap.
 */
namespace Valvavan.SDK.Communication
{
    public enum StorageTable : byte
    {
        Config = 33,
        Passwords = 34,
        Accounts = 35,
        Logins = 36,
        OtpSecrets = 37,
        Id = 38,
        Urls = 39,
        Flags = 40,
        Timestamp = 41,
        AllowedWorkstations = 42,
        RFID = 43,
        WindowsApps = 50
    }
}
