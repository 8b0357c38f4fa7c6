using Valvavan.SDK.Communication.HES.DTO;
using System.Threading.Tasks;

namespace Valvavan.SDK.Communication.HES.API
{
    // The intarface is used by the HES and public APIs to communicate with the WorkstaionUnlocker    
    public interface IRemoteWorkstationConnection
    {
        #region From HES
        /// <summary>
        /// Tells to initiate a direct remote BLE connection to the HW Vault with the given serial number.
        /// The WorkstationUnlocker should provide the established HW Vault connection to the PM SDK.
        /// </summary>
        /// <exception cref="HesException"/>
        Task EstablishRemoteHwVaultConnection(string serialNo, byte channelNo);

        /// <summary>
        /// Updates proximity settings on the Workstation.
        /// </summary>
        /// <exception cref="HesException"/>
        Task UpdateProximitySettings(WorkstationProximitySettingsDTO proximitySettings);

        /// <summary>
        /// Tells that the Workstation is not authorized. The UI should enter a blocked state.
        /// </summary>
        /// <exception cref="HesException"/>
        Task WorkstationUnapproved();

        /// <summary>
        /// Tells that the Workstation is authorized and might continue its work if it has been blocked before.
        /// </summary>
        /// <exception cref="HesException"/>
        Task WorkstationApproved();

        /// <summary>
        /// Tells to lock HW Vault. The appropriate corrective action should be taken.
        /// </summary>
        /// <exception cref="HesException"/>
        Task LockHwVaultStorage(string serialNo);

        /// <summary>
        /// Tells to lift the HW Vault storage lock.
        /// </summary>
        /// <exception cref="HesException"/>
        Task LiftHwVaultStorageLock(string serialNo);

        /// <summary>
        /// Tells to activate or deactivate the alarm on the Workstation.
        /// </summary>
        /// <exception cref="HesException"/>
        Task SetAlarmState(bool isEnabled);

        /// <summary>
        /// Tells the HW Vault to send a message to user's phone
        /// </summary>
        /// <exception cref="HesException"/>
        Task ReceiveMessage(object message);

        #endregion
    }
}
