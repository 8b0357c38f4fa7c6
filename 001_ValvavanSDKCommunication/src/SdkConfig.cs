namespace Valvavan.SDK.Communication
{
    public static class SdkConfig
    {
        /// <summary>
        /// Timeout to stop all other Device Manager requests if main workflow is running
        /// </summary>
        public static int MainWorkflowTimeout { get; set; } = 120 * 1000;

        /// <summary>
        /// Connection timeout between Credential Provider and BLE service 
        /// App -> Device open
        /// </summary>
        public static int CredentialProviderLogonTimeout { get; set; } = 5000;

        /// <summary>
        /// RSSI(dBm) -49 to -50 ~ 1 meter
        /// Challenge Response distance, unlock threshold
        /// </summary>
        public static int TapProximityUnlockThreshold { get; set; } = -36;

        /// <summary>
        /// Challenge Response distance, new app store threshold
        /// </summary>
        public static int MaintenanceTapProximityThreshold { get; set; } = -36;

        /// <summary>
        /// Taps amount thal unignore device app and allows it to store new one
        /// </summary>
        public static int TapUnignoreThreshold { get; set; } = 2;  

        /// <summary>
        /// Time delay after SDK main workflow to prevent next command while BLE processing
        /// </summary>
        public static int DelayAfterMainWorkflow { get; set; } = 1500;

        /// <summary>
        /// Default timeout to connect Workstation Unlocker to BLE service
        /// </summary>
        public static int WorkstationUnlockerConnectTimeout { get; set; } = 5000;

        /// <summary>
        /// Timeout before reconnect from scanner
        /// </summary>
        public static int ReconnectDelay { get; set; } = 2000;

        public static int HesRequestTimeout { get; set; } = 30000;

        public static int LongRequestTimeout { get; set; } = 600000;

        public static int DefaultCommandTimeout { get; set; } = 8000;

        public static int DefaultRemoteCommandTimeout { get; set; } = 10000;

        public static int VerifyCommandTimeout { get; set; } = 10000;

        public static int RemoteVerifyCommandTimeout { get; set; } = 10000;

        public static int GetRootKeyCommandTimeout { get; set; } = 2000;

        public static int RemoteGetRootkeyCommandTimeout { get; set; } = 10000;

        public static int ConnectDeviceTimeout { get; set; } = 8000;

        // higher than BleScanner.GetKeyInfoTimeout + BleScanner.AuthorizeKeyTimeout
        public static int BondDeviceTimeout { get; set; } = 17000;

        public static int DeviceInitializationTimeout { get; set; } = 15000;

        public static int SystemStateEventWaitTimeout { get; set; } = 2000;

        public static int ReconnectDeviceTimeout { get; set; } = 8000;

        public static int DefaultLockProximity { get; set; } = 30;

        public static int DefaultUnlockProximity { get; set; } = 70;

        public static int DefaultLockTimeout { get; set; } = 5;

        public static int DeviceBusyTransmitTimeout { get; set; } = 90000;

        public static int DeviceBusyTransmitInterval { get; set; } = 5000;

        public static int FingerprintTimeout { get; set; } = 20000;
    }
}
