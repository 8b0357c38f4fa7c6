namespace Valvavan.SDK.Communication.HES.DTO
{
    public class WorkstationProximitySettingsDTO
    {
        public bool EnableProximityLock { get; set; }
        public int ProximityLockSignalLevel { get; set; }
        public int ProximityLockDelay { get; set; }

        public bool EnableProximityUnlock { get; set; }
        public int ProximityUnlockSignalLevel { get; set; }
        public DeviceProximitySettingsDTO[] ProximityUnlockVaultsList { get; set; }

        public bool HandleBleTap { get; set; }
        public bool AllowMultipleDeviceConnections { get; set; }
        public bool AutoForwardDevice { get; set; }
        public bool AutoConfirmDeviceForwarding { get; set; }
    }
}
