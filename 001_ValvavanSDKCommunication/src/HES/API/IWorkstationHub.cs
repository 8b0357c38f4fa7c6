/*
 * Declares the calls a workstation agent makes on the HES hub; each is awaited and returns a
 * HesResponse, generic where data comes back. They cover alarm state, batched events and
 * registration, then vault lookups by RFID, MAC or serial number. They also cover property and
 * status updates, account sync, licenses, backups, restores, messages and passwordless logon
 * settings. Most calls identify a vault by serial number, but the license and password-time calls
 * take a vault id, so callers must pass the matching identifier.
 */
using Valvavan.SDK.Communication.HES.Client;
using Valvavan.SDK.Communication.HES.DTO;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Valvavan.SDK.Communication.HES.API
{
    /// <summary>
    /// Represents a message bus for a Valvavan Agent.
    /// </summary>
    public interface IWorkstationHub
    {
        #region Workstations (from clients)
        /// <summary>
        /// Registers a workstation on the HES.        
        /// </summary>
        [Obsolete("Use instead Web API method")]
        Task<HesResponse> RegisterWorkstationInfo(WorkstationInfoDTO dto);

        /// <summary>
        /// Update alarm state on HES
        /// </summary>
        Task<HesResponse> UpdateAlarmState(bool isAlarmTurnedOn);

        /// <summary>
        /// Saves a list of events that occurred on the workstation.
        /// Returned response contains string with information about dropped events.
        /// </summary>
        Task<HesResponse> SaveClientEvents(WorkstationEventDTO[] workstationEventsDto);
        #endregion

        #region Devices (from clients)

        /// <summary>
        /// Gets upn, current owner email, access profile and newest firmware.
        /// </summary>
        Task<HesResponse<HwVaultShortInfoFromHesDTO>> GetHwVaultInfoByRfid(string rfid);

        /// <summary>
        /// Gets upn, current owner email, access profile and newest firmware.
        /// </summary>
        Task<HesResponse<HwVaultShortInfoFromHesDTO>> GetHwVaultInfoByMac(string mac);

        /// <summary>
        /// Gets upn, current owner email, access profile and newest firmware.
        /// </summary>
        Task<HesResponse<HwVaultShortInfoFromHesDTO>> GetHwVaultInfoBySerialNo(string serialNo);

        /// <summary>
        /// Gets upn, current owner email, access profile and newest firmware.
        /// </summary>
        Task<HesResponse<HwVaultInfoFromHesDTO>> UpdateHwVaultProperties(HwVaultInfoFromClientDTO dto, bool returnInfo = false);

        /// <summary>
        /// Updates current owner email, access profile, batter level and discovered peripheral.
        /// </summary>
        Task<HesResponse<HwVaultInfoFromHesDTO>> UpdateHwVaultStatus(HwVaultInfoFromClientDTO dto);

        /// <summary>
        /// Sends only the vault serial number and returns an untyped HesResponse, so the caller
        /// learns only whether it succeeded; unlike the lookup calls, no vault details come back.
        /// </summary>
        Task<HesResponse> AuthHwVault(string serialNo);

        /// <summary>
        /// Performs update of accounts.
        /// </summary>
        Task<HesResponse> UpdateHwVaultAccounts(string serialNo, bool onlyOsAccounts);

        /// <summary>
        /// Receives the actual license list.
        /// </summary>
        Task<HesResponse<IList<HwVaultLicenseDTO>>> GetNewHwVaultLicenses(string vaultId);

        /// <summary>
        /// Tells the HES that the license has been applied.
        /// </summary>
        Task<HesResponse> HwVaultLicenseApplied(string vaultId, string licenseId);

        /// <summary>
        /// Receives the actual license list.
        /// </summary>
        Task<HesResponse<IList<HwVaultLicenseDTO>>> GetHwVaultLicenses(string vaultId);

        /// <summary>
        /// Sends a message to a user with given id. The message will be delivered to all connected phones. The request is ignored if there is no recipient or the sender is not allowed to send messages.
        /// </summary>
        Task<HesResponse> SendMessage(string recipientId, object message);

        /// <summary>
        /// Creates a backup and saves it in the cloud
        /// </summary>
        Task<HesResponse> CreateHwVaultBackup(string serialNo, byte storageUpdateCounter);

        /// <summary>
        /// Requests a backup from the cloud and sends it to the Hardware Vault with the specified serial number
        /// </summary>
        Task<HesResponse> RestoreAccountsFromBackup(string serialNo);

        /// <summary>
        /// Get list of ids of workstations that are connected to the HardwareVault
        /// </summary>
        Task<HesResponse<IList<string>>> GetConnectedWorkstationIds(string serialNo);

        /// <summary>
        /// Takes a short serial number and returns a list of strings, so one short value can match
        /// several full serial numbers or none; callers must handle an empty list and a list with
        /// several entries.
        /// </summary>
        Task<HesResponse<IList<string>>> GetCompleteSerialNo(string shortSerialNo);

        /// <summary>
        /// Updates password editing time
        /// </summary>
        Task<HesResponse> UpdatePasswordEditingTime(string hwVaultId, byte[] storageIdData, DateTime updatedTime);

        /// <summary>
        /// Get information about passwordless logon permissions
        /// </summary>
        Task<HesResponse<WorkstationPasswordlessLogonSettingsDTO>> GetWorkstationPasswordlessLogonSettings(string domainName); 
        #endregion
    }
}
