using Valvavan.SDK.Communication.Command;
using Valvavan.SDK.Communication.Command.Fingerprint;
using Valvavan.SDK.Communication.Device;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Valvavan.SDK.Communication.Remote
{
    // IDevice and IDeviceStorage members: commands act on the wrapped Device
    public partial class RemoteDeviceProxy
    {
        public Task VerifyAndInitialize()
        {
            SetProperties();
            IsInitialized = true;
            return Task.CompletedTask;
        }

        public async Task RefreshDeviceInfo()
        {
            await Device.RefreshDeviceInfo();
            SetProperties();
        }

        void SetProperties()
        {
            DeviceModelCode = Device.DeviceModelCode;
            FirmwareVersion = Device.FirmwareVersion;
            BootloaderVersion = Device.BootloaderVersion;
            StorageTotalSize = Device.StorageTotalSize;
            StorageFreeSize = Device.StorageFreeSize;
            StorageTimestamp = Device.StorageTimestamp;
            AccessLevel = Device.AccessLevel;
            IsLockedByCode = Device.IsLockedByCode;
            IsLockedByPin = Device.IsLockedByPin;
            IsCanUnlock = Device.IsCanUnlock;
            UnlockAttemptsRemain = Device.UnlockAttemptsRemain;
            MinPinLength = Device.MinPinLength;
            PinAttemptsRemain = Device.PinAttemptsRemain;
            Battery = Device.Battery;
            DeviceTime = Device.DeviceTime;
            MaxMessageSize = Device.MaxMessageSize;
            LicenseInfo = Device.LicenseInfo;
            EccCurve = Device.EccCurve;
        }

        public Task<bool> WaitInitialization(int timeout, CancellationToken ct) => new Tasks.WaitDeviceInitializationProc(this).Run(timeout, ct);
        public Task<bool> WaitButtonConfirmation(int timeout, CancellationToken ct) => Device.WaitButtonConfirmation(timeout, ct);
        public Task<bool> WaitFingerprintConfirmation(int timeout, CancellationToken ct) => Device.WaitFingerprintConfirmation(timeout, ct);
        public Task<FingerprintResult> WaitFingerprintConfirmationWithResult(int timeout, CancellationToken ct) => Device.WaitFingerprintConfirmationWithResult(timeout, ct);
        public Task<FingerprintResult> WaitFingerprintClearingProc(int timeout, CancellationToken ct) => Device.WaitFingerprintClearingProc(timeout, ct);

        public Task<byte[]> FetchLog() => Device.FetchLog();
        public Task ClearLog() => Device.ClearLog();
        public Task<LockDeviceCodeReply> LockDeviceCode(byte[] key, byte[] code, byte unlockAttempts) => Device.LockDeviceCode(key, code, unlockAttempts);
        public Task<UnlockDeviceCodeReply> UnlockDeviceCode(byte[] code) => Device.UnlockDeviceCode(code);
        public Task<PingReply> Ping(byte[] data, int? timeout = null) => Device.Ping(data, timeout);
        public Task<PingReply> Ping(string data, int? timeout = null) => Device.Ping(data, timeout);
        public Task<CheckPassphraseReply> CheckPassphrase(byte[] key, int? timeout = null) => Device.CheckPassphrase(key, timeout);
        public Task<LinkReply> Link(byte[] key, byte[] code, byte unlockAttempts, byte[] pin = null, int? timeout = null) => Device.Link(key, code, unlockAttempts, pin, timeout);
        public Task<AccessReply> Access(DateTime ctime, byte[] key, AccessParams prm, int? timeout = null) => Device.Access(ctime, key, prm, timeout);
        public Task<GetAccessProfileReply> GetAccessProfile(int? timeout = null) => Device.GetAccessProfile(timeout);
        public Task<WipeReply> Wipe(byte[] key, int? timeout = null) => Device.Wipe(key, timeout);
        public Task<UnlockReply> Unlock(byte[] key, int? timeout = null) => Device.Unlock(key, timeout);
        public Task Confirm(ushort confirmationTimeoutSec, int? timeout = null) => Device.Confirm(confirmationTimeoutSec, timeout);
        public Task<ValvavanErrorCode> SetPin(byte[] pin, byte[] oldPin = null, int? timeout = null) => Device.SetPin(pin, oldPin, timeout);
        public Task<ValvavanErrorCode> ForceSetPin(byte[] pin, byte[] key, int? timeout = null) => Device.ForceSetPin(pin, key, timeout);
        public Task<ValvavanErrorCode> ResetPin(byte[] key, int? timeout = null) => Device.ResetPin(key, timeout);
        public Task<ValvavanErrorCode> EnterPin(byte[] pin, int? timeout = null) => Device.EnterPin(pin, timeout);
        public Task<ValvavanErrorCode> ChangePin(byte[] pin, byte[] oldPin = null, int? timeout = null) => Device.ChangePin(pin, oldPin, timeout);
        public Task<ValvavanErrorCode> ChangePassphrase(byte[] oldPass, byte[] newPass, int? timeout = null) => Device.ChangePassphrase(oldPass, newPass, timeout);
        public Task<QueryLicenseReply> QueryLicense(int slot, int? timeout = null) => Device.QueryLicense(slot, timeout);
        public Task<QueryLicenseReply> QueryActiveLicense(int? timeout = null) => Device.QueryActiveLicense(timeout);
        public Task<LoadLicenseReply> LoadLicense(int slot, byte[] license, int? timeout = null) => Device.LoadLicense(slot, license, timeout);
        public Task<LoadLicenseReply> LoadLicense(byte[] license, int? timeout = null) => Device.LoadLicense(license, timeout);
        public Task<AddFingerprintResult> AddFingerprint(bool begin, sbyte fingerprintTimeout, int? timeout = null) => Device.AddFingerprint(begin, fingerprintTimeout, timeout);
        public Task<FingerprintStatus> CancelFingerprintOperation(sbyte fingerprintTimeout, int? timeout = null) => Device.CancelFingerprintOperation(fingerprintTimeout, timeout);
        public Task<FingerprintSearchResult> SearchFingerprint(sbyte fingerprintTimeout, sbyte useAsPin, int? timeout = null) => Device.SearchFingerprint(fingerprintTimeout, useAsPin, timeout);
        public Task<FingerprintInfo> GetFingerprintInfo(int? timeout = null) => Device.GetFingerprintInfo(timeout);
        public Task<RemoveFingerprintResult> RemoveFingerprint(sbyte id, sbyte fingerprintTimeout, int? timeout = null) => Device.RemoveFingerprint(id, fingerprintTimeout, timeout);
        public Task<FingerprintStatus> ClearFingerprints(sbyte fingerprintTimeout, int? timeout = null) => Device.ClearFingerprints(fingerprintTimeout, timeout);
        public Task ForceCollectGarbage(int? timeout = null) => Device.ForceCollectGarbage(timeout);
        public Task SetDateTime(DateTime ctime, int? timeout = null) => Device.SetDateTime(ctime, timeout);
        public Task ResetAuthorization(int? timeout = null) => Device.ResetAuthorization(timeout);
        public Task<byte[]> GenerateRandomData(int length = 16384, int? timeout = null) => Device.GenerateRandomData(length, timeout);
        public Task AddOrUpdateRFIDRecord(RFIDRecord rfid) => Device.AddOrUpdateRFIDRecord(rfid);
        public Task DeleteRFIDRecord(ushort id) => Device.DeleteRFIDRecord(id);
        public Task<List<RFIDRecord>> ReadRFIDRecords() => Device.ReadRFIDRecords();

        public Task<byte[]> ReadStorage(byte tableNo, ushort key, int? timeout = null) => Device.ReadStorage(tableNo, key, timeout);
        public Task<ReadStorageReply> ReadStorage(byte tableNo, ushort[] keys, int? timeout = null) => Device.ReadStorage(tableNo, keys, timeout);
        public Task<string> ReadStorageAsString(byte tableNo, ushort key, int? timeout = null) => Device.ReadStorageAsString(tableNo, key, timeout);
        public Task<ushort> ReadStorageAsUInt16(byte tableNo, ushort key, int? timeout = null) => Device.ReadStorageAsUInt16(tableNo, key, timeout);
        public Task<uint> ReadStorageAsUInt32(byte tableNo, ushort key, int? timeout = null) => Device.ReadStorageAsUInt32(tableNo, key, timeout);
        public Task<ushort> WriteStorage(byte tableNo, ushort key, byte[] data, int? timeout = null) => Device.WriteStorage(tableNo, key, data, timeout);
        public Task<ushort> WriteStorage(byte tableNo, ushort key, char[] data, int? timeout = null) => Device.WriteStorage(tableNo, key, data, timeout);
        public Task<ushort> WriteStorage(byte tableNo, ushort key, string str, int? timeout = null) => Device.WriteStorage(tableNo, key, str, timeout);
        public Task<IEnumerable<ushort>> WriteStorage(byte tableNo, StorageRecord[] storageRecord, int? timeout = null) => Device.WriteStorage(tableNo, storageRecord, timeout);
        public Task DeleteStorage(byte tableNo, ushort key, int? timeout = null) => Device.DeleteStorage(tableNo, key, timeout);
        public Task DeleteStorage(byte tableNo, ushort[] key, int? timeout = null) => Device.DeleteStorage(tableNo, key, timeout);
        public Task DeleteStorageTable(byte tableNo, int? timeout = null) => Device.DeleteStorageTable(tableNo, timeout);
        public Dasync.Collections.IAsyncEnumerable<StorageRecord> EnumRecordsAsync(byte tableNo, ushort key = 0, ushort maxCount = 30, int? timeout = null) => Device.EnumRecordsAsync(tableNo, key, maxCount, timeout);
        public Dasync.Collections.IAsyncEnumerable<StorageRecord> LookupRecordsAsync(byte tableNo, byte[] data, ushort offset = 0, ushort key = 0, ushort maxCount = 10, int? timeout = null) => Device.LookupRecordsAsync(tableNo, data, offset, key, maxCount, timeout);
        public Dasync.Collections.IAsyncEnumerable<StorageRecord> SubstringAsync(byte tableNo, string substr, ushort offset = 0, ushort key = 0, ushort maxCount = 10, int? timeout = null) => Device.SubstringAsync(tableNo, substr, offset, key, maxCount, timeout);
        public Task<GetOtpReply> GetOtp(byte tableNo, ushort key, int? timeout = null) => Device.GetOtp(tableNo, key, timeout);
    }
}
