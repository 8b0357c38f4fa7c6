/*
 * Client side of the HES hub link. The server pushes events: connection state, proximity settings,
 * lock and lift-lock requests for a hardware vault storage keyed by a string, an alarm flag, and
 * arbitrary messages. The client calls async methods to report or fetch hardware vault properties,
 * status, lookups, licenses, accounts, backups and workstation events. State can be set as well as
 * read, and ErrorMessage is read-only.
 */
using Valvavan.SDK.Communication.HES.DTO;
using Valvavan.SDK.Communication.WorkstationEvents;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Valvavan.SDK.Communication.HES.Client
{
    public interface IHesAppConnection
    {
        event EventHandler<EventArgs> HubConnectionStateChanged;
        event EventHandler<WorkstationProximitySettings> HubProximitySettingsArrived;
        event EventHandler<string> LockHwVaultStorageRequest;
        event EventHandler<string> LiftHwVaultStorageLockRequest;
        event EventHandler<bool> Alarm;
        event EventHandler<object> MessageReceived;

        /// <summary>
        /// HubConnectionStateChanged passes plain EventArgs, so the new value can only be read from
        /// State.
        /// </summary>
        HesConnectionState State { get; set; }
        string ErrorMessage { get; }

        void Start();
        /// <summary>
        /// Both Start overloads return void, and one takes an explicit address; Stop returns a Task
        /// to await.
        /// </summary>
        void Start(string hesAddress);
        Task Stop();
        Task<bool> CanTryToSend();
        /// <summary>
        /// UpdateHwVaultProperties takes a returnInfo flag and no token, while UpdateHwVaultStatus
        /// takes a CancellationToken instead.
        /// </summary>
        Task<HwVaultInfoFromHesDTO> UpdateHwVaultProperties(HwVaultInfoFromClientDTO dto, bool returnInfo);
        Task<HwVaultInfoFromHesDTO> UpdateHwVaultStatus(HwVaultInfoFromClientDTO dto, CancellationToken ct);
        Task<HwVaultShortInfoFromHesDTO> GetHwVaultInfoByRfid(string rfid);
        Task<HwVaultShortInfoFromHesDTO> GetHwVaultInfoByMac(string mac, CancellationToken ct);
        Task<HwVaultShortInfoFromHesDTO> GetHwVaultInfoBySerialNo(string serialNo, CancellationToken ct);
        Task<bool> SaveClientEventsAsync(WorkstationEvent[] events);
        Task<IList<HwVaultLicenseDTO>> GetNewHwVaultLicenses(string serialNo, CancellationToken ct);
        Task<IList<HwVaultLicenseDTO>> GetHwVaultLicenses(string serialNo, CancellationToken ct);
        Task OnHwVaultLicenseApplied(string serialNo, string licenseId);
        Task AuthHwVault(string serialNo);
        Task UpdateHwVaultAccounts(string serialNo, bool onlyOsAccounts);
        Task SendMessage(string recipientId, object msg);
        /// <summary>
        /// storageUpdateCounter has the same byte type as IDeviceStorage.StorageUpdateCounter.
        /// </summary>
        Task TryCreateBackup(string serialNo, byte storageUpdateCounter);
        Task RestoreHwVaultAccounts(string serialNo);
        Task<IList<string>> GetConnectedWorkstationIds(string serialNo);
        /// <summary>
        /// Returns a list, so one short serial number can map to several full ones.
        /// </summary>
        Task<IList<string>> GetCompleteSerialNo(string shortSerialNo);
        Task UpdateAccountsPasswordEditingTime(string serialNo, byte[] storageIdData, DateTime updatedTime);
    }
}
