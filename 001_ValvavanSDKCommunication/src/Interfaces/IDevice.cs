/*
 * Contract for one device, built on IDeviceStorage. It has status properties for connection, lock,
 * PIN, battery, proximity, firmware, storage and license, events for those changes, and async
 * commands for initialization, linking and access, PIN and passphrase, licenses, fingerprints,
 * RFID records, logs and the clock. Many commands take an optional int? timeout that defaults to
 * null, separate from any device-side timeout argument. The link underneath is DeviceConnection,
 * an IConnectionController.
 */
using Valvavan.SDK.Communication.Command;
using Valvavan.SDK.Communication.Command.Fingerprint;
using Valvavan.SDK.Communication.Device;
using Valvavan.SDK.Communication.Device.Exchange;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Valvavan.SDK.Communication.Interfaces
{
    public interface IDevice : IDeviceStorage
    {
        IConnectionController DeviceConnection { get; }
        string Id { get; }
        byte ChannelNo { get; }
        string Mac { get; }
        bool IsConnected { get; }
        bool IsBoot { get; }
        bool IsInitialized { get; }
        bool IsAuthorized { get; }
        bool IsErrorState { get; }
        string ErrorMessage { get; }
        string Name { get; }
        /// <summary>
        /// Battery is signed (sbyte, -128 to 127), and BatteryChanged carries the same type.
        /// </summary>
        sbyte Battery { get; }
        /// <summary>
        /// Proximity is a double and ProximityChanged reports the same type, while RssiReceived
        /// reports a raw sbyte.
        /// </summary>
        double Proximity { get; }
        Valvavan.SDK.Communication.Device.AccessLevel AccessLevel { get; }
        DateTime DeviceTime { get; }
        ushort MaxMessageSize { get; }
        bool IsLocked { get; }
        bool IsLockedByCode { get; }
        bool IsLockedByPin { get; }
        bool IsCanUnlock { get; }
        /// <summary>
        /// UnlockAttemptsRemain shares the byte range 0 to 255 with the unlockAttempts argument of
        /// LockDeviceCode and Link.
        /// </summary>
        byte UnlockAttemptsRemain { get; }
        byte MinPinLength { get; }
        /// <summary>
        /// MinPinLength and PinAttemptsRemain are bytes, so each ranges from 0 to 255.
        /// </summary>
        byte PinAttemptsRemain { get; }
        string SerialNo { get; }
        string DeviceModelCode { get; }
        Version FirmwareVersion { get; }
        Version BootloaderVersion { get; }
        uint StorageTotalSize { get; }
        uint StorageFreeSize { get; }
        /// <summary>
        /// Storage sizes and timestamp are uint, from 0 to about 4.29 billion.
        /// </summary>
        uint StorageTimestamp { get; }
        LicenseInfo LicenseInfo { get; }
        byte EccCurve { get; }

        event EventHandler<EventArgs> Connected;
        event EventHandler<EventArgs> Disconnected;
        event EventHandler<EventArgs> ConnectionStateChanged;
        event EventHandler<DeviceStateEventArgs> DeviceStateChanged;
        event EventHandler<EventArgs> Initialized;
        event EventHandler<EventArgs> Authorized;
        event EventHandler<DeviceInstanceInvalidatedEventArgs> DeviceInstanceInvalidated;
        event EventHandler<sbyte> RssiReceived;
        event EventHandler<sbyte> BatteryChanged;
        event EventHandler<double> ProximityChanged;
        /// <summary>
        /// PropertyChanged is an EventHandler&lt;string&gt; and not INotifyPropertyChanged, so data
        /// binding that relies on that interface will not see it.
        /// </summary>
        event EventHandler<string> PropertyChanged;
        event EventHandler<ButtonPressCode> ButtonPressed;
        event EventHandler<Valvavan.SDK.Communication.Device.AccessLevel> AccessLevelChanged;
        event EventHandler<EventArgs> OperationCancelled;
        event EventHandler<EventArgs> Locked;
        event EventHandler<WipeFinishedEventtArgs> WipeFinished;
        event EventHandler<FingerprintStateEventArgs> FingerprintStateChanged;

        Task VerifyAndInitialize();
        Task Shutdown(bool cleanupEncryption);
        /// <summary>
        /// The Wait methods take a required int timeout and a CancellationToken instead of the
        /// optional timeout. The first three yield a bool, and the two fingerprint-result ones
        /// yield a FingerprintResult.
        /// </summary>
        Task<bool> WaitInitialization(int timeout, CancellationToken ct);
        Task<bool> WaitButtonConfirmation(int timeout, CancellationToken ct);
        Task<bool> WaitFingerprintConfirmation(int timeout, CancellationToken ct);
        Task<FingerprintResult> WaitFingerprintConfirmationWithResult(int timeout, CancellationToken ct);
        Task<FingerprintResult> WaitFingerprintClearingProc(int timeout, CancellationToken ct);
        Task<byte[]> FetchLog();
        Task ClearLog();
        /// <summary>
        /// LockDeviceCode and Link both take a key, a code and a byte attempt count, and Link adds
        /// an optional PIN.
        /// </summary>
        Task<LockDeviceCodeReply> LockDeviceCode(byte[] key, byte[] code, byte unlockAttempts);
        Task<UnlockDeviceCodeReply> UnlockDeviceCode(byte[] code);
        Task<PingReply> Ping(byte[] data, int? timeout = null);
        /// <summary>
        /// Ping accepts either a raw byte payload or a string payload.
        /// </summary>
        Task<PingReply> Ping(string data, int? timeout = null);
        Task<CheckPassphraseReply> CheckPassphrase(byte[] key, int? timeout = null);
        Task<LinkReply> Link(byte[] key, byte[] code, byte UnlockAttempts, byte[] pin = null, int? timeout = null);
        Task<AccessReply> Access(DateTime ctime, byte[] key, Valvavan.SDK.Communication.Device.AccessParams prm, int? timeout = null);
        Task<GetAccessProfileReply> GetAccessProfile(int? timeout = null);
        Task<WipeReply> Wipe(byte[] key, int? timeout = null);
        Task<UnlockReply> Unlock(byte[] key, int? timeout = null);
        /// <summary>
        /// Confirm has two timeouts: confirmationTimeoutSec, a ushort up to 65535, and the optional
        /// call timeout.
        /// </summary>
        Task Confirm(ushort confirmationTimeoutSec, int? timeout = null);
        /// <summary>
        /// The PIN operations return an error code value as their result. SetPin and ChangePin
        /// share the same signature, with oldPin optional.
        /// </summary>
        Task<ValvavanErrorCode> SetPin(byte[] pin, byte[] oldPin = null, int? timeout = null);
        Task<ValvavanErrorCode> ForceSetPin(byte[] pin, byte[] key, int? timeout = null);
        Task<ValvavanErrorCode> ResetPin(byte[] key, int? timeout = null);
        Task<ValvavanErrorCode> EnterPin(byte[] pin, int? timeout = null);
        Task RefreshDeviceInfo();
        /// <summary>
        /// User properties are generic values keyed by a string, and the caller chooses the type
        /// argument when reading.
        /// </summary>
        T GetUserProperty<T>(string property);
        void SetUserProperty<T>(string property, T value);
        Task<QueryLicenseReply> QueryLicense(int slot, int? timeout = null);
        Task<QueryLicenseReply> QueryActiveLicense(int? timeout = null);
        Task<LoadLicenseReply> LoadLicense(int slot, byte[] license, int? timeout = null);
        /// <summary>
        /// License slots are addressed by int, and this overload takes no slot at all.
        /// </summary>
        Task<LoadLicenseReply> LoadLicense(byte[] license, int? timeout = null);
        Task<ValvavanErrorCode> ChangePassphrase(byte[] oldPass, byte[] newPass, int? timeout = null);
        Task<ValvavanErrorCode> ChangePin(byte[] pin, byte[] oldPin = null, int? timeout = null);
        /// <summary>
        /// Fingerprint calls take an sbyte fingerprintTimeout besides the call timeout. useAsPin
        /// and the fingerprint id are sbytes too, ranging from -128 to 127.
        /// </summary>
        Task<AddFingerprintResult> AddFingerprint(bool begin, sbyte fingerprintTimeout, int? timeout = null);
        Task<FingerprintStatus> CancelFingerprintOperation(sbyte fingerprintTimeout, int? timeout = null);
        Task<FingerprintSearchResult> SearchFingerprint(sbyte fingerprintTimeout, sbyte useAsPin, int? timeout = null);
        Task<FingerprintInfo> GetFingerprintInfo(int? timeout = null);
        Task<RemoveFingerprintResult> RemoveFingerprint(sbyte id, sbyte fingerprintTimeout, int? timeout = null);
        Task<FingerprintStatus> ClearFingerprints(sbyte fingerprintTimeout, int? timeout = null);
        Task ForceCollectGarbage(int? timeout = null);
        Task SetDateTime(DateTime ctime, int? timeout = null);
        /// <summary>
        /// MinimumFirmware names firmware 4.2.32 here and 4.2.34 for GenerateRandomData.
        /// </summary>
        [MinimumFirmware("4.2.32")]
        Task ResetAuthorization(int? timeout = null);
        [MinimumFirmware("4.2.34")]
        Task<byte[]> GenerateRandomData(int length = 16384, int? timeout = null);
        /// <summary>
        /// RFID records are added or updated whole, deleted by ushort id, and read back all at once
        /// as a List.
        /// </summary>
        Task AddOrUpdateRFIDRecord(RFIDRecord rfid);
        Task DeleteRFIDRecord(ushort id);
        Task<List<RFIDRecord>> ReadRFIDRecords();
    }
}
