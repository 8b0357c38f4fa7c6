/*
 * Holds a workstation's proximity lock and unlock settings plus device-handling switches. It
 * offers a factory for defaults and a converter from the server DTO, and
 * IsProximityEnabledForDevice checks a MAC against the unlock list.
 */
using Valvavan.SDK.Communication.HES.DTO;
using System.Linq;

namespace Valvavan.SDK.Communication.HES.Client
{
    public class WorkstationProximitySettings
    {
        public bool EnableProximityLock { get; set; }
        public int ProximityLockSignalLevel { get; set; }
        public int ProximityLockDelay { get; set; }

        public bool EnableProximityUnlock { get; set; }
        public int ProximityUnlockSignalLevel { get; set; }
        public DeviceProximitySettings[] ProximityUnlockVaultsList { get; set; }

        public bool HandleBleTap { get; set; }
        public bool AllowMultipleDeviceConnections { get; set; }
        public bool AutoForwardDevice { get; set; }
        public bool AutoConfirmDeviceForwarding { get; set; }

        /// <summary>
        /// Builds a new object on each access, so changing the returned instance does not alter
        /// later defaults. Proximity lock is on, unlock is off, and the unlock list is empty.
        /// </summary>
        public static WorkstationProximitySettings DefaultSettings => new WorkstationProximitySettings
        {
            EnableProximityLock = true,
            ProximityLockSignalLevel = SdkConfig.DefaultLockProximity,
            ProximityLockDelay = SdkConfig.DefaultLockTimeout,
            EnableProximityUnlock = false,
            ProximityUnlockSignalLevel = SdkConfig.DefaultUnlockProximity,
            ProximityUnlockVaultsList = new DeviceProximitySettings[0],
            HandleBleTap = false,
            AllowMultipleDeviceConnections = true,
            AutoForwardDevice = false,
            AutoConfirmDeviceForwarding = false
        };

        /// <summary>
        /// Copies each field and converts the unlock list item by item into a new array. A null
        /// list in the DTO makes Select throw ArgumentNullException.
        /// </summary>
        public static WorkstationProximitySettings ConvertFromDTO(WorkstationProximitySettingsDTO dto)
        {
            return new WorkstationProximitySettings
            {
                EnableProximityLock = dto.EnableProximityLock,
                ProximityLockSignalLevel = dto.ProximityLockSignalLevel,
                ProximityLockDelay = dto.ProximityLockDelay,
                EnableProximityUnlock = dto.EnableProximityUnlock,
                ProximityUnlockSignalLevel = dto.ProximityUnlockSignalLevel,
                ProximityUnlockVaultsList = dto.ProximityUnlockVaultsList.Select(x => DeviceProximitySettings.ConvertFromDTO(x)).ToArray(),
                HandleBleTap = dto.HandleBleTap,
                AllowMultipleDeviceConnections = dto.AllowMultipleDeviceConnections,
                AutoForwardDevice = dto.AutoForwardDevice,
                AutoConfirmDeviceForwarding = dto.AutoConfirmDeviceForwarding
            };
        }

        /// <summary>
        /// Exact, case-sensitive match against the unlock list only. EnableProximityUnlock is not
        /// consulted, and an empty list gives false.
        /// </summary>
        public bool IsProximityEnabledForDevice(string mac)
        {
            return ProximityUnlockVaultsList.Any(x => x.Mac == mac);
        }
    }
}
