/*
 * Represents one channel of a connected device and wraps each request in an async method. Each
 * method builds a command, sends it through the channel's encrypted command sender and parses the
 * reply into a typed result. The connection controller supplies connection state, device-state
 * notifications, cancellation, wipe and fingerprint events; the handlers turn these into property
 * updates and re-raised events, and most setters raise PropertyChanged only on a real change.
 * VerifyAndInitialize is the entry point after connecting: it authorizes the encrypted channel
 * with one retry, then reads device information that fills the properties and sets IsInitialized.
 * Failures routed through SetErrorState clear initialization and authorization, delete the
 * controller's encryption context and raise DeviceInstanceInvalidated, so the instance must be
 * verified again. Boot-mode commands bypass the encrypted channel and use a separate boot sender.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dasync.Collections;
using Valvavan.SDK.Communication.Interfaces;

namespace Valvavan.SDK.Communication.Device
{
    /// <summary>
    /// Implements IDevice and IDeviceStorage over one connection controller and one channel number.
    /// The instance creates and disposes its own CommandSender. It only subscribes to the
    /// controller's events and never disposes the controller.
    /// </summary>
    public sealed class Device : IDevice, IDeviceStorage, IDisposable
    {
        /// <summary>
        /// Logger tagged "Device" that wraps the ILog passed to the constructor; handlers and
        /// setters pass it to InvokeUtils when raising events.
        /// </summary>
        readonly Logging.Logger _log;
        /// <summary>
        /// Read once from SdkConfig in the constructor; used by every command whose caller passes a
        /// null timeout.
        /// </summary>
        private readonly int _defaultTimeout;
        private readonly IConnectionController _connectionController;
        /// <summary>
        /// Per-channel sender used by channel authorization and by every non-boot command; Shutdown
        /// and Dispose both dispose it.
        /// </summary>
        private readonly Exchange.CommandSender _commandSender;
        /// <summary>
        /// Sender for boot-mode commands, built from the controller alone, with no channel number
        /// or curve, so boot traffic does not depend on the encrypted channel.
        /// </summary>
        private readonly Exchange.BootCommandSender _bootCommandSender;

        /// <summary>
        /// Re-entrancy flag for VerifyAndInitialize, holding 0 or 1; it is set and cleared with
        /// Interlocked there and reset to 0 directly when the connection drops.
        /// </summary>
        private int _isInitializing;        
        private double _proximity;
        private sbyte _battery;
        private bool _isErrorState;
        private string _errorMessage;
        private bool _isInitialized;
        private bool _isAuthorized;
        private uint _storageFreeSize;
        private uint _storageTotalSize;
        private uint _storageTimestamp;
        private string _deviceModelCode;
        private Version _firmwareVersion;
        private Version _bootloaderVersion;
        private string _serialNo;
        private DateTime _deviceTime;
        private ushort _maxMessageSize;
        private byte _storageUpdateCounter;
        private AccessLevel _accessLevel;
        private sbyte _otherConnections;
        private bool _isLockedByCode;
        private bool _isLockedByPin;
        private bool _isCanUnlock;
        private byte _minPinLength;
        private byte _pinAttemptsRemain;
        private byte _unlockAttemptsRemain;
        private LicenseInfo _licenseInfo;
        private byte _eccCurve;
        /// <summary>
        /// One instance is reused for every device-state notification: each notification is parsed
        /// into it by StateReply.GetDeviceState and then read back field by field.
        /// </summary>
        private readonly DeviceState _deviceState = new DeviceState();

        /// <summary>
        /// Caller-defined values stored with the device under string keys; a ConcurrentDictionary
        /// allows GetUserProperty and SetUserProperty to be called from different threads.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, object> _userProperties
            = new System.Collections.Concurrent.ConcurrentDictionary<string, object>();

        /// <summary>
        /// Set once in the constructor by GetDeviceId and never changed, even if the controller's
        /// own identifiers change later.
        /// </summary>
        public string Id { get; }

        public string Name => _connectionController.Name;

        /// <summary>
        /// Read from the controller on each access rather than cached, so two reads within one
        /// method can disagree if the link drops in between.
        /// </summary>
        public bool IsConnected => _connectionController.State == ConnectionState.Connected;

        /// <summary>
        /// Delegates to the controller on every read; VerifyAndInitialize uses it to skip channel
        /// authorization when the device is in boot mode.
        /// </summary>
        public bool IsBoot => _connectionController.IsBoot();
        

        public string Mac => _connectionController.Mac;

        public byte ChannelNo { get; }

        public string SerialNo
        {
            get
            {
                return _serialNo;
            }
            private set
            {
                // Like most properties below, the setter compares with the stored value and raises
                // PropertyChanged only when they differ, so SetDeviceInfo can reassign unchanged
                // data on each refresh without notifying anyone.
                if (_serialNo != value)
                {
                    _serialNo = value;
                    Utils.InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(SerialNo), _log);
                }
            }
        }

        /// <summary>
        /// Holds the device model byte as hex text written by SetDeviceInfo, for example byte 0x0A
        /// is stored as "0A".
        /// </summary>
        public string DeviceModelCode
        {
            get
            {
                return _deviceModelCode;
            }
            private set
            {
                if (_deviceModelCode != value)
                {
                    _deviceModelCode = value;
                    Utils.InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(DeviceModelCode), _log);
                }
            }
        }

        public Version FirmwareVersion
        {
            get
            {
                return _firmwareVersion;
            }
            private set
            {
                // Version overloads != as a value comparison, so a new Version object with the
                // same numbers does not count as a change.
                if(_firmwareVersion != value)
                {
                    _firmwareVersion = value;
                    Utils.InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(FirmwareVersion), _log);
                }
            }
        }

        public Version BootloaderVersion
        {
            get
            {
                return _bootloaderVersion;
            }
            private set
            {
                if (_bootloaderVersion != value)
                {
                    _bootloaderVersion = value;
                    Utils.InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(BootloaderVersion), _log);
                }
            }
        }

        public uint StorageTotalSize
        {
            get => _storageTotalSize;
            private set
            {
                if (_storageTotalSize != value)
                {
                    _storageTotalSize = value;
                    Utils.InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(StorageTotalSize), _log);
                }
            }
        }

        public uint StorageFreeSize
        {
            get => _storageFreeSize;
            private set
            {
                if (_storageFreeSize != value)
                {
                    _storageFreeSize = value;
                    Utils.InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(StorageFreeSize), _log);
                }
            }
        }

        public uint StorageTimestamp
        {
            get => _storageTimestamp;
            private set
            {
                if (_storageTimestamp != value)
                {
                    _storageTimestamp = value;
                    Utils.InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(StorageTimestamp), _log);
                }
            }
        }


        /// <summary>
        /// Only SetDeviceInfo, the boot branch of VerifyAndInitialize, SetErrorState, SwitchToBoot
        /// and the disconnect handler write this property.
        /// </summary>
        public bool IsInitialized
        {
            get { return _isInitialized; }
            private set
            {
                if (_isInitialized != value)
                {
                    _isInitialized = value;
                    
                    // The Initialized event fires only on a false-to-true transition and before
                    // PropertyChanged; returning to false raises PropertyChanged alone.
                    if (_isInitialized)
                    {
                        Utils.InvokeUtils.SafeInvoke(Initialized, this, EventArgs.Empty, _log);
                    }
                    
                    Utils.InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(IsInitialized), _log);
                }
            }
        }

        /// <summary>
        /// Never assigned directly by commands; the AccessLevel setter derives it from
        /// AccessLevel.IsAllOk, or sets it to false when the level is null.
        /// </summary>
        public bool IsAuthorized
        {
            get { return _isAuthorized; }
            private set
            {
                if (_isAuthorized != value)
                {
                    _isAuthorized = value;

                    // Authorized fires only when authorization turns on; losing it raises
                    // PropertyChanged alone.
                    if (_isAuthorized)
                    {
                        Utils.InvokeUtils.SafeInvoke(Authorized, this, EventArgs.Empty, _log);
                    }
                    Utils.InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(IsAuthorized), _log);
                }
            }
        }

        public bool IsErrorState
        {
            get => _isErrorState;
            private set
            {
                if (_isErrorState != value)
                {
                    _isErrorState = value;
                    // Leaving the error state also clears ErrorMessage, whose own PropertyChanged
                    // fires first. Entering it leaves the message alone, so SetErrorState sets the
                    // flag first and the message second.
                    if (_isErrorState == false)
                    {
                        ErrorMessage = null;
                    }

                    Utils.InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(IsErrorState), _log);
                }
            }
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            private set
            {
                if (_errorMessage != value)
                {
                    _errorMessage = value;
                    Utils.InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(ErrorMessage), _log);
                }
            }
        }

        public double Proximity
        {
            get => _proximity;
            private set
            {
                // Exact double comparison, so any new RSSI-derived value that differs even
                // slightly raises both events.
                if (_proximity != value)
                {
                    _proximity = value;
                    // The typed ProximityChanged event is raised before the generic
                    // PropertyChanged; Battery below uses the same order.
                    Utils.InvokeUtils.SafeInvoke(ProximityChanged, this, _proximity, _log);
                    Utils.InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(Proximity), _log);
                }
            }
        }

        public sbyte Battery
        {
            get => _battery;
            private set
            {
                if (_battery != value)
                {
                    _battery = value;
                    Utils.InvokeUtils.SafeInvoke(BatteryChanged, this, _battery, _log);
                    Utils.InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(Battery), _log);
                }
            }
        }

        public AccessLevel AccessLevel
        {
            get
            {
                return _accessLevel;
            }
            private set
            {
                // A null current level always counts as a change, so assigning null while already
                // null still raises AccessLevelChanged and PropertyChanged. A non-null level is
                // compared with Equals.
                if (_accessLevel == null || !_accessLevel.Equals(value))
                {
                    // Captured before overwriting, so the Locked event can be limited to the
                    // moment the level goes from unlocked or absent to locked.
                    bool wasLocked = _accessLevel == null ? false : _accessLevel.IsLocked;

                    _accessLevel = value;
                    // Raised before IsAuthorized is recomputed, so AccessLevelChanged handlers
                    // still read the previous IsAuthorized value.
                    Utils.InvokeUtils.SafeInvoke(AccessLevelChanged, this, _accessLevel, _log);
                    Utils.InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(AccessLevel), _log);

                    // Keeps IsAuthorized in step with the level: it becomes IsAllOk of the new
                    // level, or false when the level is cleared by SetErrorState or a disconnect.
                    if (_accessLevel != null)
                        IsAuthorized = _accessLevel.IsAllOk;
                    else
                        IsAuthorized = false;

                    // Locked fires only on a transition; for example, a locked level replaced by
                    // another locked level with different flags raises AccessLevelChanged but not
                    // Locked again.
                    if (!wasLocked && _accessLevel != null && _accessLevel.IsLocked)
                        Utils.InvokeUtils.SafeInvoke(Locked, this, EventArgs.Empty, _log);
                }
            }
        }

        /// <summary>
        /// The counter comes from device-state notifications and from the cached value given to the
        /// second constructor.
        /// </summary>
        public byte StorageUpdateCounter
        {
            get => _storageUpdateCounter;
            private set
            {
                if (_storageUpdateCounter != value)
                {

                    _storageUpdateCounter = value;
                    Utils.InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(StorageUpdateCounter), _log);
                    // StorageModified fires after PropertyChanged whenever the counter differs
                    // from the stored value, including a wrap from 255 to 0, so subscribers can
                    // reread storage.
                    Utils.InvokeUtils.SafeInvoke(StorageModified, this, EventArgs.Empty, _log);
                }
            }
        }

        public DateTime DeviceTime
        {
            get => _deviceTime;
            private set
            {
                if (_deviceTime != value)
                {
                    _deviceTime = value;
                    Utils.InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(DeviceTime), _log);
                }
            }
        }

        public ushort MaxMessageSize
        {
            get => _maxMessageSize;
            private set
            {
                if (_maxMessageSize != value)
                {
                    _maxMessageSize = value;
                    Utils.InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(MaxMessageSize), _log);
                }
            }
        }

        public sbyte OtherConnections
        {
            get => _otherConnections;
            private set
            {
                if (_otherConnections != value)
                {
                    _otherConnections = value;
                    Utils.InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(OtherConnections), _log);
                }
            }
        }

        /// <summary>
        /// Computed from the two lock flags with no backing field; the two flag setters raise
        /// PropertyChanged for IsLocked on its behalf.
        /// </summary>
        public bool IsLocked
        {
            get => IsLockedByCode || IsLockedByPin;
        }

        public bool IsLockedByCode
        {
            get { return _isLockedByCode; }
            private set
            {
                if (_isLockedByCode != value)
                {
                    _isLockedByCode = value;
                    // IsLocked is announced on every change of this flag even when it does not
                    // change; for example, with IsLockedByPin true, turning IsLockedByCode on
                    // leaves IsLocked true but still raises PropertyChanged("IsLocked").
                    Utils.InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(IsLocked), _log);
                    Utils.InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(IsLockedByCode), _log);
                }
            }
        }

        public bool IsLockedByPin
        {
            get { return _isLockedByPin; }
            private set
            {
                if (_isLockedByPin != value)
                {
                    _isLockedByPin = value;
                    // Same double notification as IsLockedByCode: IsLocked first, then the
                    // specific flag.
                    Utils.InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(IsLocked), _log);
                    Utils.InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(IsLockedByPin), _log);
                }
            }
        }

        /// <summary>
        /// If true, then user can unlock device, otherwise user can only create new account
        /// </summary>
        public bool IsCanUnlock
        {
            get { return _isCanUnlock; }
            private set
            {
                if (_isCanUnlock != value)
                {
                    _isCanUnlock = value;
                    Utils.InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(IsCanUnlock), _log);
                }
            }
        }

        public byte UnlockAttemptsRemain
        {
            get => _unlockAttemptsRemain;
            private set
            {
                if (_unlockAttemptsRemain != value)
                {
                    _unlockAttemptsRemain = value;
                    Utils.InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(UnlockAttemptsRemain), _log);
                }
            }
        }

        public byte MinPinLength
        {
            get { return _minPinLength; }
            private set
            {
                if (_minPinLength != value)
                {
                    _minPinLength = value;
                    Utils.InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(MinPinLength), _log);
                }
            }
        }

        public byte PinAttemptsRemain
        {
            get { return _pinAttemptsRemain; }
            private set
            {
                if (_pinAttemptsRemain != value)
                {
                    _pinAttemptsRemain = value;
                    Utils.InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(PinAttemptsRemain), _log);
                }
            }
        }

        public LicenseInfo LicenseInfo
        {
            get => _licenseInfo;
            private set
            {
                // As with AccessLevel, a null current value always counts as a change; otherwise
                // the new value is compared with Equals.
                if (_licenseInfo == null || !_licenseInfo.Equals(value))
                {
                    _licenseInfo = value;
                    Utils.InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(LicenseInfo), _log);
                }
            }
        }

        public byte EccCurve
        {
            get { return _eccCurve; }
            private set
            {
                if (_eccCurve != value)
                {
                    _eccCurve = value;
                    Utils.InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(EccCurve), _log);
                }
            }
        }

        /// <summary>
        /// Exposes the controller this device was built with, for callers that need the connection
        /// itself.
        /// </summary>
        public IConnectionController DeviceConnection { get { return _connectionController; } }

        /// <summary>
        /// Raised with the raw RSSI after each device-state notification, after Proximity has been
        /// recomputed from it.
        /// </summary>
        public event EventHandler<sbyte> RssiReceived;
        public event EventHandler<sbyte> BatteryChanged;
        public event EventHandler<double> ProximityChanged;
        public event EventHandler<EventArgs> Initialized;
        public event EventHandler<EventArgs> Authorized;
        /// <summary>
        /// Raised when the device instance is invalidated. Not raised on UI thread. Synchronization required.
        /// </summary>
        public event EventHandler<DeviceInstanceInvalidatedEventArgs> DeviceInstanceInvalidated;

        public event EventHandler<string> PropertyChanged;
        public event EventHandler<AccessLevel> AccessLevelChanged;
        public event EventHandler<EventArgs> Locked;
        public event EventHandler<EventArgs> Connected;
        public event EventHandler<EventArgs> ConnectionStateChanged;
        public event EventHandler<DeviceStateEventArgs> DeviceStateChanged;
        public event EventHandler<EventArgs> Disconnected;
        public event EventHandler<ButtonPressCode> ButtonPressed;
        public event EventHandler<EventArgs> StorageModified;
        public event EventHandler<EventArgs> OperationCancelled;
        public event EventHandler<WipeFinishedEventtArgs> WipeFinished;
        public event EventHandler<FingerprintStateEventArgs> FingerprintStateChanged;

        /// <param name="connectionController">Bluetooth connection object, responsible for device communications</param>
        /// <param name="channel">Channel number</param>
        /// <param name="eccCurve">Curve number for ECDHE keys</param>
        /// <param name="log">Call tracing object</param>
        public Device(IConnectionController connectionController, byte channel, byte eccCurve, Logging.ILog log)
        {
            // Computed before any other field is set, from the controller and channel alone; it
            // cannot use the logger, which does not exist yet.
            Id = GetDeviceId(connectionController, channel);

            _log = new Logging.Logger("Device", log);
            _connectionController = connectionController;
            ChannelNo = channel;
            // Captured once; later changes to SdkConfig.DefaultCommandTimeout do not affect this
            // instance.
            _defaultTimeout = SdkConfig.DefaultCommandTimeout;
            // The sender is bound to this channel and to the curve argument; the EccCurve property
            // is separate and is only filled later from the device-info reply.
            _commandSender = new Exchange.CommandSender(_connectionController, ChannelNo, eccCurve, log);

            // Created with the controller only, so boot commands are sent without channel number
            // or encryption.
            _bootCommandSender = new Exchange.BootCommandSender(_connectionController, log);
            // From here on, controller events reach the handlers, including during the second
            // constructor's body. Dispose removes the same five handlers.
            SubscribeToQueueAndConnectionEvents();
        }

        /// <summary>
        /// Use this contructor if you have cached StorageUpdateCounter
        /// </summary>
        /// <param name="connectionController">Bluetooth connection object, responsible for device communications</param>
        /// <param name="channel">Channel number</param>
        /// <param name="eccCurve">Curve number for ECDHE keys</param>
        /// <param name="storageUpdateCounter">Device storage counter</param>
        /// <param name="log">Call tracing object</param>
        public Device(IConnectionController connectionController, byte channel, byte eccCurve, byte storageUpdateCounter,
            Logging.ILog log)
            : this(connectionController, channel, eccCurve, log)
        {
            // Seeds the counter from a cached value. Any nonzero value raises PropertyChanged and
            // StorageModified, but nothing outside can have subscribed yet; a cached 0 changes
            // nothing.
            StorageUpdateCounter = storageUpdateCounter;
        }

        /// <summary>
        /// Gets id of the device with connection id and channel number
        /// </summary>
        /// <param name="connectionController"></param>
        /// <param name="channel"></param>
        /// <returns>Device id</returns>
        string GetDeviceId(IConnectionController connectionController, byte channel)
        {
            // Chooses the id form by connection kind. The try block catches
            // NotImplementedException from the Connection members and falls back to the controller
            // id combined with the channel.
            try
            {
                // If device is hardware WD
                if (connectionController.Connection.ConnectionType == DeviceConnectionType.Bluetooth)
                {
                    // Bluetooth-type connections use the controller id as is, without the channel
                    // number, so every channel on such a connection shares one id.
                    return connectionController.Id;
                }

                // If device is windows BLE
                if (connectionController.Connection.ConnectionId.IdProvider == (byte)DefaultConnectionIdProvider.WinBle)
                {
                    // For the WinBle id provider, the channel id is built from "BTHLE-" followed
                    // by the connection's device name, not from the controller id.
                    return BLE.BleUtils.ConnectionIdToChannelId("BTHLE-" + connectionController.Connection.ConnectionId.DeviceName, channel);
                }

                // Any other connection combines the controller id with the channel number through
                // BleUtils.
                return BLE.BleUtils.ConnectionIdToChannelId(connectionController.Id, channel);
            }
            catch (NotImplementedException)
            {
                // Same result as the generic case, used when the connection does not implement the
                // members read above.
                return BLE.BleUtils.ConnectionIdToChannelId(connectionController.Id, channel);
            }
        }

        /// <summary>
        /// Hooks the five controller events that drive this instance's state; called once, from the
        /// constructor.
        /// </summary>
        void SubscribeToQueueAndConnectionEvents()
        {
            _connectionController.ConnectionStateChanged += Connection_ConnectionStateChanged;
            _connectionController.DeviceStateChanged += Connection_DeviceStateChanged;
            _connectionController.OperationCancelled += Connection_OperationCancelled;
            _connectionController.WipeFinished += Connection_DeviceWipeFinished;

            _connectionController.FingerprintStateChanged += Connection_FingerprintStateChanged;
        }

        /// <summary>
        /// Removes exactly the handlers added by SubscribeToQueueAndConnectionEvents; called from
        /// Dispose.
        /// </summary>
        void UnsubscribeFromQueueAndConnectionEvents()
        {
            _connectionController.ConnectionStateChanged -= Connection_ConnectionStateChanged;
            _connectionController.DeviceStateChanged -= Connection_DeviceStateChanged;
            _connectionController.OperationCancelled -= Connection_OperationCancelled;
            _connectionController.WipeFinished -= Connection_DeviceWipeFinished;

            _connectionController.FingerprintStateChanged -= Connection_FingerprintStateChanged;
        }

        #region Exchange

        /// <summary>
        /// Open encrypted channel if not already open and verify channel. Get basic device information.
        /// </summary>
        public async Task VerifyAndInitialize()
        {
            // Handle multiple calls of initialization method 
            // Only one instance of method can work at one time
            if (Interlocked.CompareExchange(ref _isInitializing, 1, 0) == 1)
                return;

            try
            {
                // Returns silently when disconnected or already initialized. A concurrent call
                // returns at the guard above without waiting, so callers that need the result use
                // WaitInitialization or watch IsInitialized.
                if (!IsConnected || IsInitialized)
                    return;

                try
                {
                    // A fresh attempt first clears any earlier error flag, which also clears
                    // ErrorMessage through its setter.
                    IsErrorState = false;

                    // In boot mode no encrypted channel is set up; the device is marked
                    // initialized at once so boot commands can proceed.
                    if (IsBoot)
                    {
                        IsInitialized = true;
                        return;
                    }

                    // Try to initialize channel
                    int maxTryCount = 2;
                    // tryCount starts at maxTryCount. Each retried failure decrements it, and
                    // reaching 0 throws ChannelInitializationFailed. With 2, the first failure
                    // leaves 1 and one retry; the second failure gives 0 and ends the loop.
                    int tryCount = maxTryCount;
                    
                    while (true)
                    {
                        // Checked on every pass; the resulting exception is caught by the outer
                        // catch below and turned into the error state.
                        if (!IsConnected)
                            throw new ValvavanException(ValvavanErrorCode.DeviceDisconnected);

                        // Only retries enter this branch, since tryCount is below maxTryCount only
                        // after a failure. It sends the channel's reset control packet before
                        // authorizing again.
                        if(tryCount < maxTryCount)
                        {
                            await _commandSender.SendCommand(new Exchange.ControlCommand(BLE.BleCommandHelper.GetResetPacket(ChannelNo).Data));                           
                        }                        

                        bool isAuthorized = false;

                        try
                        {
                            // Authorization uses the dedicated initialization timeout from
                            // SdkConfig rather than the default command timeout.
                            isAuthorized = await _commandSender.Authorize(SdkConfig.DeviceInitializationTimeout);
                        }
                        catch (TimeoutException ex)
                        {
                            _log.WriteLine($"{ex} during encrypted channel init", Logging.LogErrorSeverity.Error);
                            // The local channel state is reset before the retry so the next
                            // Authorize starts from scratch; the two catches below do the same.
                            _commandSender.ResetChannel();

                            // Pre-decrement: a first timeout gives 1 and continues; a second gives
                            // 0 and throws, which the outer catch records as the error state.
                            if (--tryCount <= 0)
                                throw new ValvavanException(ValvavanErrorCode.ChannelInitializationFailed, ChannelNo);

                            continue;
                        }
                        catch (AccessViolationException ex)
                        {
                            _log.WriteLine($"{ex} during encrypted channel init", Logging.LogErrorSeverity.Error);
                            _commandSender.ResetChannel();

                            if (--tryCount <= 0)
                                throw new ValvavanException(ValvavanErrorCode.ChannelInitializationFailed, ChannelNo);

                            continue;
                        }
                        catch (ValvavanException ex)
                            when (ex.ErrorCode == ValvavanErrorCode.ERR_SC_WRONG_MAC
                            || ex.ErrorCode == ValvavanErrorCode.ERR_MESSAGE_TOO_LONG
                            || ex.ErrorCode == ValvavanErrorCode.ERR_WRONG_ANSWER
                            || ex.ErrorCode == ValvavanErrorCode.BleResponseTimeout)
                        {
                            // These four error codes from Authorize are treated like a timeout:
                            // logged, channel reset, and retried once.
                            _log.WriteLine($"{ex} during encrypted channel init", Logging.LogErrorSeverity.Error);
                            _commandSender.ResetChannel();

                            if (--tryCount <= 0)
                                throw new ValvavanException(ValvavanErrorCode.ChannelInitializationFailed, ChannelNo);

                            continue;
                        }

                        // Authorize completing with false is final: there is no retry, and the
                        // outer catch records ChannelInitializationFailed as the error state.
                        if (!isAuthorized)
                            throw new ValvavanException(ValvavanErrorCode.ChannelInitializationFailed, ChannelNo);

                        if (isAuthorized)
                        {
                            try
                            {
                                // The flag is cleared before and after the refresh because a
                                // failing command inside RefreshDeviceInfo may have set it in
                                // between.
                                IsErrorState = false;
                                // On success, SetDeviceInfo fills all device properties and sets
                                // IsInitialized, which raises Initialized; the method then returns
                                // and the finally block clears the guard.
                                await RefreshDeviceInfo();
                                IsErrorState = false;

                                return;
                            }
                            catch (ValvavanException ex) 
                                when (ex.ErrorCode == ValvavanErrorCode.ERR_NO_ENCRYPTION)
                            {
                                // This error does not reset the channel here; it only counts the
                                // attempt. The next pass still sends the reset packet and
                                // authorizes again.
                                _log.WriteLine($"{ex.Message} during initialization", Logging.LogErrorSeverity.Error);
                                
                                if (--tryCount <= 0)
                                    throw new ValvavanException(ValvavanErrorCode.ChannelInitializationFailed, ChannelNo);
                            }
                            catch (ValvavanException ex)
                                when (ex.ErrorCode == ValvavanErrorCode.InvalidMessageSignuture)
                            {
                                // Same handling as ERR_NO_ENCRYPTION: logged and counted, with no
                                // local channel reset.
                                _log.WriteLine($"{ex.Message} during initialization", Logging.LogErrorSeverity.Error);
                                
                                if (--tryCount <= 0)
                                    throw new ValvavanException(ValvavanErrorCode.ChannelInitializationFailed, ChannelNo);
                            }
                            catch (ValvavanException ex) 
                                when (ex.ErrorCode == ValvavanErrorCode.BleResponseTimeout)
                            {
                                // A BLE response timeout has already passed through SetErrorState
                                // inside SendCommandAndWaitResponseAsync, which deleted the
                                // encryption context, before this retry is counted.
                                _log.WriteLine($"{ex.Message} during initialization", Logging.LogErrorSeverity.Error);
                                
                                if (--tryCount <= 0)
                                    throw new ValvavanException(ValvavanErrorCode.ChannelInitializationFailed, ChannelNo);
                            }
                            catch (ValvavanException ex) 
                                when (ex.ErrorCode == ValvavanErrorCode.BleSendError)
                            {
                                // Send errors are logged and counted like the cases above, again
                                // with no local channel reset.
                                _log.WriteLine($"{ex.Message} during initialization", Logging.LogErrorSeverity.Error);
                                
                                if (--tryCount <= 0)
                                    throw new ValvavanException(ValvavanErrorCode.ChannelInitializationFailed, ChannelNo);
                            }
                            catch (ValvavanException ex)
                                when (ex.ErrorCode == ValvavanErrorCode.ERR_SC_WRONG_MAC
                                || ex.ErrorCode == ValvavanErrorCode.ERR_MESSAGE_TOO_LONG)
                            {
                                _log.WriteLine($"{ex.Message} during initialization", Logging.LogErrorSeverity.Error);
                                // A wrong MAC or an oversized message during the refresh resets
                                // the local channel before the retry, as in the authorization
                                // phase.
                                _commandSender.ResetChannel();
                                
                                if (--tryCount <= 0)
                                    throw new ValvavanException(ValvavanErrorCode.ChannelInitializationFailed, ChannelNo);
                            }
                            catch (TimeoutException ex)
                            {
                                _log.WriteLine($"{ex.Message} during initialization", Logging.LogErrorSeverity.Error);
                                // A TimeoutException during the refresh also resets the channel
                                // before the remaining attempt.
                                _commandSender.ResetChannel();

                                if (--tryCount <= 0)
                                    throw new ValvavanException(ValvavanErrorCode.ChannelInitializationFailed, ChannelNo);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Every failure, including the ChannelInitializationFailed thrown above, ends
                    // here. The method reports it through IsErrorState, ErrorMessage and
                    // DeviceInstanceInvalidated, and does not rethrow to the caller.
                    SetErrorState(ex.Message);
                    _log.WriteLine(ex, Logging.LogErrorSeverity.Error);
                }
            }
            finally
            {
                // Always clears the guard so a later call can initialize again, whatever the
                // outcome.
                Interlocked.Exchange(ref _isInitializing, 0);
            }
        }

        /// <summary>
        /// Disposes the command sender. When asked, it also deletes the encryption context stored
        /// for this controller. The work is synchronous, and a completed task is returned.
        /// </summary>
        public Task Shutdown(bool cleanupEncryption)
        {
            _commandSender.Dispose();
            if (cleanupEncryption)
                Security.EncryptionContext.DeleteContext(_connectionController);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Common path for every encrypted command. Timeouts, oversized-message errors and
        /// cancellations put the device into the error state, then rethrow the exception. The
        /// onVerifiedChannelOnly argument is accepted but not read here.
        /// </summary>
        private async Task<Exchange.DirectCommandReply> SendCommandAndWaitResponseAsync(Exchange.DirectCommand command, int timeout, bool onVerifiedChannelOnly = true, bool invalidateOnTimeout = true)
        {
            // Fails fast when disconnected, without touching the error state or the channel.
            if (!IsConnected)
                throw new ValvavanException(ValvavanErrorCode.BleConnectionNotConnected);

            try
            {
                // The timeout is in the unit the command sender expects; callers here pass values
                // such as the default timeout, 10000 or 15000.
                var reply = await _commandSender.SendCommandAndWaitResponse(command, timeout);

                return reply;
            }
            catch (ValvavanException ex)
                when (ex.ErrorCode == ValvavanErrorCode.BleResponseTimeout && invalidateOnTimeout)
            {
                // A response timeout invalidates the instance only when invalidateOnTimeout is
                // true; otherwise the exception simply propagates. Every caller in this class
                // leaves it at true.
                SetErrorState(ex.Message);
                throw;
            }
            catch (ValvavanException ex)
                when (ex.ErrorCode == ValvavanErrorCode.ERR_MESSAGE_TOO_LONG)
            {
                // An oversized message always invalidates the instance, whatever
                // invalidateOnTimeout says.
                SetErrorState(ex.Message);
                throw;
            }
            catch (OperationCanceledException)
            {
                // A cancelled wait is reported with a fixed timeout message; other exceptions,
                // such as device error codes, pass through without changing state.
                SetErrorState("Request to device timed out");
                throw;
            }
        }

        /// <summary>
        /// Sends a command that expects no reply. It has no connection check and no error-state
        /// handling, unlike SendCommandAndWaitResponseAsync.
        /// </summary>
        private async Task SendControlCommandAsync(Exchange.ControlCommand command)
        {
            await _commandSender.SendCommand(command);
        }

        /// <summary>
        /// Moves the instance into an invalid state that requires VerifyAndInitialize again. The
        /// order matters: the flag first, so the message is not cleared by the IsErrorState setter.
        /// </summary>
        private void SetErrorState(string errorMessage)
        {
            IsErrorState = true;
            ErrorMessage = errorMessage;
            // Clearing IsInitialized is what lets the next VerifyAndInitialize call proceed past
            // its IsInitialized check.
            IsInitialized = false;
            // Clearing the access level also sets IsAuthorized to false through the AccessLevel
            // setter.
            AccessLevel = null;
            // Dropping the stored encryption context forces a fresh channel authorization next
            // time.
            Security.EncryptionContext.DeleteContext(_connectionController);
            // Raised last, after all state is already invalid, so handlers see a consistent
            // instance.
            Utils.InvokeUtils.SafeInvoke(DeviceInstanceInvalidated, this, new DeviceInstanceInvalidatedEventArgs(), _log);
        }

        [Conditional("DEBUG")]
        void LogCommandCall([System.Runtime.CompilerServices.CallerMemberName] string callerMemberName = null)
        {
        }
        #endregion Exchange

        #region Event Handlers

        private void CommandQueue_TransmitErrorOccured(object sender, ValvavanErrorCode e)
        {
            SetErrorState(e.ToString());
        }

        /// <summary>
        /// ConnectionStateChanged is forwarded first; then Connected or Disconnected; and last a
        /// PropertyChanged for IsConnected, which is read live from the controller.
        /// </summary>
        private void Connection_ConnectionStateChanged(object sender, EventArgs e)
        {
            Utils.InvokeUtils.SafeInvoke(ConnectionStateChanged, this, EventArgs.Empty, _log);

            if (IsConnected)
            {
                Utils.InvokeUtils.SafeInvoke(Connected, this, EventArgs.Empty, _log);
                // On connect, Proximity and Battery are set to 100; later device-state
                // notifications overwrite them with measured values.
                Proximity = 100;
                Battery = 100;
            }
            else
            {                
                // On disconnect, all channel state is cleared, so after a reconnect the caller
                // must run VerifyAndInitialize again.
                Utils.InvokeUtils.SafeInvoke(Disconnected, this, EventArgs.Empty, _log);
                Proximity = 0;
                Battery = 0;
                // Unlike SetErrorState, this path does not delete the encryption context and does
                // not raise DeviceInstanceInvalidated.
                IsInitialized = false;
                AccessLevel = null; // clears IsAuthorized too, so that it is computed again after a reconnect
                _isInitializing = 0; // reset init command guard
            }

            Utils.InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(IsConnected), _log);
        }

        private void Connection_DeviceStateChanged(object sender, byte[] data)
        {
            // The notification bytes are parsed for this channel into the shared _deviceState
            // instance; the assignments below then read from it.
            Command.StateReply.GetDeviceState(_deviceState, data, ChannelNo);

            // ButtonPressed fires only when the notification carries a button code other than
            // None, and before any property is updated.
            if(_deviceState.Button != ButtonPressCode.None)
                Utils.InvokeUtils.SafeInvoke(ButtonPressed, this, _deviceState.Button, _log);

            // RSSI is converted to a proximity value by BleUtils; the raw RSSI is forwarded
            // separately through RssiReceived below.
            Proximity = BLE.BleUtils.RssiToProximity(_deviceState.Rssi);
            Battery         = _deviceState.Battery;
            // Goes through the AccessLevel setter, so a notification can raise AccessLevelChanged,
            // Authorized and Locked.
            AccessLevel     = _deviceState.AccessLevel;
            PinAttemptsRemain = _deviceState.PinAttemptsRemain;
            // A changed counter raises StorageModified through the setter.
            StorageUpdateCounter = _deviceState.StorageUpdateCounter;
            OtherConnections = _deviceState.OtherConnections;

            // DeviceStateChanged and RssiReceived fire after all properties are updated, so their
            // handlers see the new values.
            Utils.InvokeUtils.SafeInvoke(DeviceStateChanged, this, new DeviceStateEventArgs(_deviceState), _log);
            Utils.InvokeUtils.SafeInvoke(RssiReceived, this, _deviceState.Rssi, _log);
        }

        /// <summary>
        /// Forwards the controller's cancellation notice with this device as sender.
        /// </summary>
        private void Connection_OperationCancelled(object sender, EventArgs e)
        {
            Utils.InvokeUtils.SafeInvoke(OperationCancelled, this, EventArgs.Empty, _log);
        }

        /// <summary>
        /// Wraps the controller's wipe status in WipeFinishedEventtArgs and re-raises it from this
        /// device.
        /// </summary>
        private void Connection_DeviceWipeFinished(object sender, FwWipeStatus status)
        {
            Utils.InvokeUtils.SafeInvoke(WipeFinished, this, new WipeFinishedEventtArgs(status), _log);
        }

        private void Connection_FingerprintStateChanged(object sender, byte[] data)
        {
            // The raw notification bytes are parsed into a reply object, then copied field by
            // field into a FingerprintState for subscribers.
            Command.Fingerprint.FinterprintStateReply state = new Command.Fingerprint.FinterprintStateReply(data);
            var fpState = new FingerprintState
            {
                Status = state.Status,
                Id = state.Id,
                MatchScore = state.MatchScore,
                Data = state.Data,
            };

            Utils.InvokeUtils.SafeInvoke(FingerprintStateChanged, this, new FingerprintStateEventArgs(fpState), _log);
        }
        #endregion Event Handlers

        #region Device Commands

        /// <summary>
        /// Sends the device-info command with the default timeout and applies the result; any
        /// command error propagates to the caller.
        /// </summary>
        public async Task RefreshDeviceInfo()
        {
            var deviceInfo = await GetDeviceInfo();
            SetDeviceInfo(deviceInfo);
        }

        /// <summary>
        /// Copies every field of the device-info reply into the properties; each setter raises its
        /// own events only when the value changed.
        /// </summary>
        private void SetDeviceInfo(Command.DeviceInfoReply deviceInfo)
        {
            SerialNo = deviceInfo.SerialNum;
            // BitConverter.ToString on a one-byte array gives two hex digits, for example 0x1F
            // becomes "1F".
            DeviceModelCode = BitConverter.ToString(new byte[] { deviceInfo.DeviceModelCode });
            FirmwareVersion = deviceInfo.FirmwareVersion;
            BootloaderVersion = deviceInfo.BootloaderVersion;
            StorageTotalSize = deviceInfo.StorageTotalSize;
            StorageFreeSize = deviceInfo.StorageFreeSize;
            StorageTimestamp = deviceInfo.StorageTimestamp;
            // Also updates IsAuthorized and may raise Locked through the AccessLevel setter.
            AccessLevel = deviceInfo.AccessLevel;
            IsLockedByCode = deviceInfo.IsLockedByCode;
            IsLockedByPin = deviceInfo.IsLockedByPin;
            IsCanUnlock = deviceInfo.IsCanUnlock;
            UnlockAttemptsRemain = deviceInfo.UnlockAttemptsRemain;
            MinPinLength = deviceInfo.MinPinLength;
            PinAttemptsRemain = deviceInfo.PinAttemptsRemain;
            Battery = deviceInfo.Battery;
            DeviceTime = deviceInfo.DeviceTime;
            MaxMessageSize = deviceInfo.MaxMessageSize;
            LicenseInfo = deviceInfo.LicenseInfo;
            // Subtracts 0x3000 from the layout version and casts the result to byte, for example
            // 0x3002 gives 2.
            EccCurve = (byte)(deviceInfo.LayoutVersion - 0x3000);
            // Set last, so the Initialized event fires only after all other properties already
            // hold the new data.
            IsInitialized = true;
        }

        /// <summary>
        /// Wait until <see cref="IsInitialized"/> = True, otherwise will return False after <paramref name="timeout"/> expires
        /// </summary>
        public Task<bool> WaitInitialization(int timeout, System.Threading.CancellationToken ct)
        {
            // Each call builds a new WaitDeviceInitializationProc bound to this device and runs it
            // with the given timeout and token.
            return new Tasks.WaitDeviceInitializationProc(this).Run(timeout, ct);
        }

        public Task<bool> WaitButtonConfirmation(int timeout, System.Threading.CancellationToken ct)
        {
            // A new wait procedure is created for every call; nothing is shared between concurrent
            // waits.
            return new Tasks.WaitButtonConfirmationProc(this).Run(timeout, ct);
        }

        public Task<bool> WaitFingerprintConfirmation(int timeout, System.Threading.CancellationToken ct)
        {
            // Same wait procedure as WaitFingerprintConfirmationWithResult below, but through Run,
            // which yields only a bool.
            return new Tasks.WaitFingerprintConfirmationProc(this).Run(timeout, ct);
        }

        /// <summary>
        /// Return device fingerprint state
        /// </summary>
        /// <param name="timeout"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public Task<FingerprintResult> WaitFingerprintConfirmationWithResult(int timeout, System.Threading.CancellationToken ct)
        {
            // Uses the same procedure type as WaitFingerprintConfirmation but returns the detailed
            // FingerprintResult.
            return new Tasks.WaitFingerprintConfirmationProc(this).RunWithResult(timeout, ct);
        }

        /// <summary>
        /// Return state depends on fingerprint clearing status
        /// </summary>
        public Task<FingerprintResult> WaitFingerprintClearingProc(int timeout, System.Threading.CancellationToken ct)
        {
            // Runs a fresh WaitFingerprintClearingProc for this device.
            return new Tasks.WaitFingerprintClearingProc(this).Run(timeout, ct);
        }

        /// <summary>
        /// Return property value from the device properties dictionary. If there is not value with requested key, return T default value
        /// </summary>
        public T GetUserProperty<T>(string property)
        {
            // A missing key returns default(T). A stored value is cast to T, so a value stored as
            // int and read as long throws InvalidCastException, since unboxing needs the exact
            // type.
            if (_userProperties.TryGetValue(property, out var val))
                return (T)val;

            return default;
        }

        /// <summary>
        /// Update dictionary value and notify subscribers
        /// </summary>
        public void SetUserProperty<T>(string property, T value)
        {
            // Adds the value or replaces any existing one. PropertyChanged is then raised with the
            // user key as its name, so listeners receive user keys alongside built-in property
            // names.
            _userProperties.AddOrUpdate(property, value, (k, v) => value);
            Utils.InvokeUtils.SafeInvoke(PropertyChanged, this, property, _log);            
        }

        public Task ResetEncryption()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Reads a single license slot. The slot number is cast to byte for the command, and the
        /// timeout falls back to the default.
        /// </summary>
        public async Task<Command.QueryLicenseReply> QueryLicense(int slot, int? timeout = null)
        {
            try
            {
                var reply = await SendCommandAndWaitResponseAsync(new Command.QueryLicenseCommand((byte)slot), timeout ?? _defaultTimeout);
                return new Command.QueryLicenseReply(reply);
            }
            catch (ValvavanException ex)
                when (ex.ErrorCode == ValvavanErrorCode.ERR_NO_LICENSE)
            {
                // A slot without a license yields an empty reply instead of an exception, which is
                // what the slot scans below rely on.
                return new Command.QueryLicenseReply();
            }
        }

        /// <summary>
        /// Returns active license or if no active license found - latest expired license
        /// </summary>
        public async Task<Command.QueryLicenseReply> QueryActiveLicense(int? timeout = null)
        {
            // Collects non-empty expired licenses in case no active one is found.
            var deviceLicenses = new List<Command.QueryLicenseReply>();

            // Scans slots 0 through 7, eight in all, each with its own request.
            for (int i = 0; i <= 7; i++)
            {

                var license = await QueryLicense(i, timeout);
                if (!license.IsEmpty)
                {
                    // Compared against the current UTC time. The first license expiring later than
                    // now is returned at once, and later slots are not queried.
                    if (license.Expires > DateTime.UtcNow)
                    {
                        // Return active license immediately
                        return license;
                    }
                    else
                    {
                        // For example, licenses expired in March and May in slots 1 and 4: both
                        // are kept, and the May one is returned after the scan.
                        deviceLicenses.Add(license);
                    }
                }
            }

            // Return latest expired license
            var latestExpiredLicense = deviceLicenses.OrderByDescending(l => l.Expires).FirstOrDefault();
            // When no slot holds any license, all eight queries have run and an empty reply is
            // returned.
            if (latestExpiredLicense != null)
                return latestExpiredLicense;

            // Return empty license
            return new Command.QueryLicenseReply();
        }

        /// <summary>
        /// Find first empty or expired license slot number, or existing slot number with specified license.
        /// Throw exception we have no expired slot and no specified license in device
        /// </summary>
        /// <param name="license"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        [Obsolete("until HK4 firmware is fixed, use GetEmptyLicenseSlot() instead")]
        private async Task<int> GetEmptyOrExpiredLicenseSlot(byte[] license, int? timeout = null)
        {
            // Scans slots 0 through 7 and returns the first slot that already holds exactly this
            // license, or is empty, or holds an expired license.
            for (int i = 0; i <= 7; i++)
            {
                Command.QueryLicenseReply l = await QueryLicense(i, timeout);

                // If license id exists, return exact slot
                if (!l.IsEmpty && l.LicenseData.SequenceEqual(license))
                    return i;

                // Whichever condition comes first wins: an empty slot 0 is returned even if the
                // same license sits in slot 5.
                if (l.IsEmpty || l.Expires < DateTime.UtcNow)
                    return i;
            }

            throw new ValvavanException(ValvavanErrorCode.NoEmptyLicenseSlot);
        }

        /// <summary>
        /// Find first empty license slot number. Throw exception if license already loaded or if device has no empty slots
        /// </summary>
        /// <param name="license"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        private async Task<int> GetEmptyLicenseSlot(byte[] license, int? timeout = null)
        {
            // Scans slots 0 through 7 in order. It stops at the first empty slot, so a duplicate
            // stored after that slot is not found.
            for (int i = 0; i <= 7; i++)
            {
                Command.QueryLicenseReply l = await QueryLicense(i, timeout);

                // For example, if slot 0 holds another license and slot 1 is empty, the result is
                // 1.
                if (l.IsEmpty)
                    return i;

                // Byte-wise comparison with the license to load; a match before any empty slot
                // rejects the load.
                if (l.LicenseData.SequenceEqual(license))
                    throw new ValvavanException(ValvavanErrorCode.LicenseAlreadyLoaded);
            }

            // Thrown after all eight slots are occupied by other licenses.
            throw new ValvavanException(ValvavanErrorCode.NoEmptyLicenseSlot);
        }

        /// <summary>
        /// Loads the license into the given slot without checking what it already holds.
        /// </summary>
        public async Task<Command.LoadLicenseReply> LoadLicense(int slot, byte[] license, int? timeout = null)
        {
            var reply = await SendCommandAndWaitResponseAsync(new Command.LoadLicenseCommand(slot, license), timeout ?? _defaultTimeout);
            return new Command.LoadLicenseReply(reply);
        }

        public async Task<Command.LoadLicenseReply> LoadLicense(byte[] license, int? timeout = null)
        {
            // Looks up a free slot first, which costs up to eight QueryLicense round trips; the
            // load then reuses the same timeout.
            int slot = await GetEmptyLicenseSlot(license, timeout);
            return await LoadLicense(slot, license, timeout);
        }

        /// <summary>
        /// Fetches the device log with a fixed 15000 timeout, longer than most commands, and
        /// returns it only when its header passes the check below.
        /// </summary>
        public async Task<byte[]> FetchLog()
        {
            var reply = await SendCommandAndWaitResponseAsync(new Command.FetchLogCommand(), 15000);
            var fetchReply = new Command.FetchLogReply(reply);
            var data = fetchReply.Data;

            // The first four bytes of the log data are read as a 32-bit token.
            uint token = Utils.DeviceLogParser.BinToUint32(data, 0);
            // The mask ignores the low byte, so 0x9DACB812 passes while 0x9DACB900 fails and
            // yields an empty array.
            if ((token & 0xFFFFFF00) == 0x9DACB800) // Magic constant for correct log start
            {
                return data;
            }            

            // Return empty array
            return new byte[] { };
        }

        /// <summary>
        /// The reply object is built and discarded; only its construction from the raw reply
        /// matters here, as in the other commands that return nothing.
        /// </summary>
        public async Task ClearLog()
        {
            var reply = await SendCommandAndWaitResponseAsync(new Command.ClearLogCommand(), _defaultTimeout);
            new Command.ClearLogReply(reply);
        }

        /// <summary>
        /// Uses the default timeout; unlike most commands, no caller override is offered.
        /// </summary>
        public async Task<Command.LockDeviceCodeReply> LockDeviceCode(byte[] key, byte[] code, byte unlockAttempts)
        {
            var reply = await SendCommandAndWaitResponseAsync(new Command.LockDeviceCodeCommand(key, code, unlockAttempts), _defaultTimeout);
            return new Command.LockDeviceCodeReply(reply);
        }

        /// <summary>
        /// Also fixed to the default timeout; the parsed reply is returned to the caller.
        /// </summary>
        public async Task<Command.UnlockDeviceCodeReply> UnlockDeviceCode(byte[] code)
        {
            var reply = await SendCommandAndWaitResponseAsync(new Command.UnlockDeviceCodeCommand(code), _defaultTimeout);
            return new Command.UnlockDeviceCodeReply(reply);
        }

        /// <summary>
        /// Sends the bytes as the ping payload and returns the parsed reply.
        /// </summary>
        public async Task<Command.PingReply> Ping(byte[] data, int? timeout = null)
        {
            var reply = await SendCommandAndWaitResponseAsync(new Command.PingCommand(data), timeout ?? _defaultTimeout);
            return new Command.PingReply(reply);
        }

        public Task<Command.PingReply> Ping(string data, int? timeout = null)
        {
            // The text is UTF-8 encoded, and the effective timeout is resolved here before calling
            // the byte overload.
            var dataBytes = System.Text.Encoding.UTF8.GetBytes(data);
            return Ping(dataBytes, timeout ?? _defaultTimeout);
        }

        /// <summary>
        /// Used by RefreshDeviceInfo and therefore by VerifyAndInitialize; the reply is returned
        /// without updating any properties.
        /// </summary>
        public async Task<Command.DeviceInfoReply> GetDeviceInfo(int? timeout = null)
        {
            var reply = await SendCommandAndWaitResponseAsync(new Command.DeviceInfoCommand(), timeout ?? _defaultTimeout);            
            return new Command.DeviceInfoReply(reply);
        }

        public async Task ForceCollectGarbage(int? timeout = null)
        {
            // The garbage-collection command defaults to 10000 rather than the default timeout.
            var reply = await SendCommandAndWaitResponseAsync(new Command.SqueezeCommand(), timeout ?? 10000);
            new Command.SqueezeReply(reply);
        }

        /// <summary>
        /// Sends the given time to the device; the reply is built and discarded.
        /// </summary>
        public async Task SetDateTime(DateTime ctime, int? timeout = null)
        {
            var reply = await SendCommandAndWaitResponseAsync(new Command.SetDateTimeCommand(ctime), timeout ?? _defaultTimeout);
            new Command.SetDateTimeReply(reply);
        }

        /// <summary>
        /// Sends a logout command. Local AccessLevel is not changed here; it updates when the
        /// device reports a new state or info.
        /// </summary>
        public async Task ResetAuthorization(int? timeout = null)
        {
            var reply = await SendCommandAndWaitResponseAsync(new Command.LogoutCommand(), timeout ?? _defaultTimeout);
            new Command.LogoutReply(reply);
        }

        /// <summary>
        /// Requests length random bytes from the device, 16384 by default, and returns the parsed
        /// data.
        /// </summary>
        public async Task<byte[]> GenerateRandomData(int length = 16384, int? timeout = null)
        {
            var reply = await SendCommandAndWaitResponseAsync(new Command.GetRandomDataCommand(length), timeout ?? _defaultTimeout);
            var result = new Command.GetRandomDataCommandReply(reply);
            return result.RandomData;
        }

        /// <summary>
        /// The command is stamped with the current UTC time along with the key.
        /// </summary>
        public async Task<Command.CheckPassphraseReply> CheckPassphrase(byte[] key, int? timeout = null)
        {
            var reply = await SendCommandAndWaitResponseAsync(
                new Command.CheckPassphraseCommand(DateTime.UtcNow, key), timeout ?? _defaultTimeout);
            return new Command.CheckPassphraseReply(reply);
        }

        /// <summary>
        /// A null PIN is replaced with an empty array so the command always receives one.
        /// </summary>
        public async Task<Command.LinkReply> Link(byte[] key, byte[] code, byte unlockAttempts, byte[] pinBytes = null, int? timeout = null)
        {
            if (pinBytes == null)
                pinBytes = new byte[0];

            var reply = await SendCommandAndWaitResponseAsync(
                new Command.LinkCommand(key, code, unlockAttempts, pinBytes), timeout ?? _defaultTimeout);
            return new Command.LinkReply(reply);
        }

        /// <summary>
        /// Unlike CheckPassphrase, the time sent with the command comes from the caller.
        /// </summary>
        public async Task<Command.AccessReply> Access(DateTime ctime, byte[] key, AccessParams prm, int? timeout = null)
        {
            var reply = await SendCommandAndWaitResponseAsync(
                new Command.AccessCommand(ctime, key, prm), timeout ?? _defaultTimeout);
            return new Command.AccessReply(reply);
        }

        /// <summary>
        /// Reads the current access profile; no local state is changed.
        /// </summary>
        public async Task<Command.GetAccessProfileReply> GetAccessProfile(int? timeout = null)
        {
            var reply = await SendCommandAndWaitResponseAsync(new Command.GetAccessProfileCommand(), timeout ?? _defaultTimeout);
            return new Command.GetAccessProfileReply(reply);
        }

        /// <summary>
        /// Sends the wipe command with the key; completion is also reported later through the
        /// WipeFinished event.
        /// </summary>
        public async Task<Command.WipeReply> Wipe(byte[] key, int? timeout = null)
        {
            var reply = await SendCommandAndWaitResponseAsync(new Command.WipeCommand(key), timeout ?? _defaultTimeout);
            return new Command.WipeReply(reply);
        }

        /// <summary>
        /// Sends the unlock command and returns the parsed reply without updating the lock
        /// properties.
        /// </summary>
        public async Task<Command.UnlockReply> Unlock(byte[] key, int? timeout = null)
        {
            var reply = await SendCommandAndWaitResponseAsync(new Command.UnlockCommand(key), timeout ?? _defaultTimeout);
            return new Command.UnlockReply(reply);
        }

        /// <summary>
        /// Set new pin
        /// </summary>
        public async Task<ValvavanErrorCode> SetPin(byte[] pin, byte[] oldPin = null, int? timeout = null)
        {
            try
            {
                // Without an old PIN, eight zero bytes are sent in its place.
                if (oldPin == null)
                    oldPin = new byte[8];

                var reply = await SendCommandAndWaitResponseAsync(new Command.SetPinCommand(pin, oldPin), timeout ?? _defaultTimeout);
                new Command.SetPinReply(reply);
                // After success, the new access level is derived from the current one and assigned
                // through the setter, so access events fire without a device round trip.
                AccessLevel = AccessLevel.SetIsNewPinRequired(false).SetIsPinRequired(false);
                return ValvavanErrorCode.Ok;
            }
            catch (ValvavanException ex)
                when (ex.ErrorCode == ValvavanErrorCode.ERR_PIN_WRONG)
            {
                // The expected PIN errors become return codes; any other failure still propagates
                // as an exception.
                return ValvavanErrorCode.ERR_PIN_WRONG;
            }
            catch (ValvavanException ex)
                when (ex.ErrorCode == ValvavanErrorCode.ERR_PIN_TOO_SHORT)
            {
                return ValvavanErrorCode.ERR_PIN_TOO_SHORT;
            }
            catch (ValvavanException ex)
                when (ex.ErrorCode == ValvavanErrorCode.ERR_DEVICE_LOCKED_BY_PIN)
            {
                // A lock reported by the device is mirrored locally at once, raising Locked if the
                // level was not already locked.
                AccessLevel = AccessLevel.SetIsLocked(true);
                return ValvavanErrorCode.ERR_DEVICE_LOCKED_BY_PIN;
            }
        }

        /// <summary>
        /// Change pin
        /// </summary>
        public async Task<ValvavanErrorCode> ChangePin(byte[] pin, byte[] oldPin, int? timeout = null)
        {
            // Versions are compared field by field, for example 3.6.11 takes the SetPin path and
            // 3.6.12 sends ChangePinCommand.
            if (FirmwareVersion < new Version(3, 6, 12))
                return await SetPin(pin, oldPin, timeout); // Previous firmware version version used SetPin to change pin

            try
            {
                var reply = await SendCommandAndWaitResponseAsync(new Command.ChangePinCommand(pin, oldPin), timeout ?? _defaultTimeout);
                new Command.ChangePinReply(reply);
                return ValvavanErrorCode.Ok;
            }
            catch (ValvavanException ex)
                when (ex.ErrorCode == ValvavanErrorCode.ERR_PIN_WRONG)
            {
                return ValvavanErrorCode.ERR_PIN_WRONG;
            }
            catch (ValvavanException ex)
                when (ex.ErrorCode == ValvavanErrorCode.ERR_PIN_TOO_SHORT)
            {
                return ValvavanErrorCode.ERR_PIN_TOO_SHORT;
            }
            catch (ValvavanException ex)
                when (ex.ErrorCode == ValvavanErrorCode.ERR_DEVICE_LOCKED_BY_PIN)
            {
                AccessLevel = AccessLevel.SetIsLocked(true);
                return ValvavanErrorCode.ERR_DEVICE_LOCKED_BY_PIN;
            }
        }

        /// <summary>
        /// Set new pin to device if user forgot his device pin.
        /// </summary>
        public async Task<ValvavanErrorCode> ForceSetPin(byte[] pin, byte[] key, int? timeout = null)
        {
            try
            {
                var reply = await SendCommandAndWaitResponseAsync(new Command.ForceSetPinCommand(pin, key), timeout ?? _defaultTimeout);
                new Command.SetPinReply(reply);
                // After a forced PIN, only the PIN-required flag is cleared, unlike SetPin, which
                // also clears new-PIN-required.
                AccessLevel = AccessLevel.SetIsPinRequired(false);
                return ValvavanErrorCode.Ok;
            }
            catch (ValvavanException ex)
                when (ex.ErrorCode == ValvavanErrorCode.ERR_PIN_WRONG)
            {
                // Only wrong and too-short PIN errors become return codes; a lock error propagates
                // as an exception here.
                return ValvavanErrorCode.ERR_PIN_WRONG;
            }
            catch (ValvavanException ex)
                when (ex.ErrorCode == ValvavanErrorCode.ERR_PIN_TOO_SHORT)
            {
                return ValvavanErrorCode.ERR_PIN_TOO_SHORT;
            }
        }

        /// <summary>
        /// Reset device pin if user forgot his current pin.
        /// </summary>
        public async Task<ValvavanErrorCode> ResetPin(byte[] key, int? timeout = null)
        {
            try
            {
                var reply = await SendCommandAndWaitResponseAsync(new Command.ResetPinCommand(key), timeout ?? _defaultTimeout);
                new Command.SetPinReply(reply);
                // The reply is parsed with SetPinReply, and the local access level is left
                // unchanged after a reset.
                return ValvavanErrorCode.Ok;
            }
            catch (ValvavanException ex)
                when (ex.ErrorCode == ValvavanErrorCode.ERR_PIN_WRONG)
            {
                return ValvavanErrorCode.ERR_PIN_WRONG;
            }
            catch (ValvavanException ex)
                when (ex.ErrorCode == ValvavanErrorCode.ERR_PIN_TOO_SHORT)
            {
                return ValvavanErrorCode.ERR_PIN_TOO_SHORT;
            }

        }

        /// <summary>
        /// Enter pin to authorize encrypted channel wit required access level
        /// </summary>
        public async Task<ValvavanErrorCode> EnterPin(byte[] pin, int? timeout = null)
        {
            try
            {
                var reply = await SendCommandAndWaitResponseAsync(new Command.EnterPinCommand(pin), timeout ?? _defaultTimeout);
                new Command.EnterPinReply(reply);
                // A correct PIN clears the PIN-required flag locally, which can make IsAuthorized
                // true through the setter.
                AccessLevel = AccessLevel.SetIsPinRequired(false);
                return ValvavanErrorCode.Ok;
            }
            catch (ValvavanException ex)
                when (ex.ErrorCode == ValvavanErrorCode.ERR_PIN_WRONG)
            {
                return ValvavanErrorCode.ERR_PIN_WRONG;
            }
            catch (ValvavanException ex)
                when (ex.ErrorCode == ValvavanErrorCode.ERR_DEVICE_LOCKED_BY_PIN)
            {
                // Same lock mirroring as in SetPin and ChangePin.
                AccessLevel = AccessLevel.SetIsLocked(true);
                return ValvavanErrorCode.ERR_DEVICE_LOCKED_BY_PIN;
            }
        }

        /// <summary>
        /// Asks the device to wait confirmationTimeoutSec for confirmation; the command timeout
        /// itself is separate.
        /// </summary>
        public async Task Confirm(ushort confirmationTimeoutSec, int? timeout = null)
        {
            var reply = await SendCommandAndWaitResponseAsync(new Command.ConfirmCommand(confirmationTimeoutSec), timeout ?? _defaultTimeout);
            new Command.ConfirmReply(reply);
        }

        /// <summary>
        /// Only a wrong key becomes a return code; other errors propagate.
        /// </summary>
        public async Task<ValvavanErrorCode> ChangePassphrase(byte[] oldPass, byte[] newPass, int? timeout = null)
        {
            try
            {
                var reply = await SendCommandAndWaitResponseAsync(new Command.ChangePassCommand(oldPass, newPass), timeout ?? _defaultTimeout);
                new Command.ChangePassReply(reply);
                return ValvavanErrorCode.Ok;
            }
            catch (ValvavanException ex)
                when (ex.ErrorCode == ValvavanErrorCode.ERR_KEY_WRONG)
            {
                return ValvavanErrorCode.ERR_KEY_WRONG;
            }
        }

        /// <summary>
        /// BOOT COMMANDS
        /// </summary> 

        internal async Task<Command.SwitchToBootReply> SwitchToBoot(int? timeout = null)
        {
            // The switch command still goes over the encrypted channel, before the device leaves
            // it.
            var reply = new Command.SwitchToBootReply(
                await SendCommandAndWaitResponseAsync(new Command.SwitchToBootCommand(), timeout ?? _defaultTimeout));
            // After the switch the channel is no longer valid, so initialization is cleared and
            // the stored encryption context deleted; the next VerifyAndInitialize then follows the
            // boot branch when IsBoot is true.
            IsInitialized = false;
            Security.EncryptionContext.DeleteContext(_connectionController);
            return reply;
        }

        /// <summary>
        /// Boot commands skip the connection check and error-state handling of
        /// SendCommandAndWaitResponseAsync.
        /// </summary>
        internal async Task<Command.Boot.BootEraseReply> BootErase(ushort size, int? timeout = null)
        {
            var reply = await _bootCommandSender.SendRequestAndWaitResponseAsync(
                new Command.Boot.BootEraseCommand(size),
                timeout ?? _defaultTimeout);

            return new Command.Boot.BootEraseReply(reply);
        }

        /// <summary>
        /// Sends the IV to start a boot session and returns the parsed reply.
        /// </summary>
        internal async Task<Command.Boot.BootInitReply> BootInit(byte[] iv, int? timeout = null)
        {
            var reply = await _bootCommandSender.SendRequestAndWaitResponseAsync(
                new Command.Boot.BootInitCommand(iv),
                timeout ?? _defaultTimeout);

            return new Command.Boot.BootInitReply(reply);
        }

        /// <summary>
        /// Sends one data block without waiting for a reply; BootCommit is what receives a
        /// response.
        /// </summary>
        internal async Task BootXfer(byte n, byte[] data)
        {
            await _bootCommandSender.SendRequestAsync(new Command.Boot.BootXferCommand(n, data));
        }

        /// <summary>
        /// Commits a block identified by its number and CRC, and waits for the device's reply.
        /// </summary>
        internal async Task<Command.Boot.BootCommitReply> BootCommit(ushort blockNo, ushort crc, int? timeout = null)
        {
            var reply = await _bootCommandSender.SendRequestAndWaitResponseAsync(
                new Command.Boot.BootCommitCommand(blockNo, crc),
                timeout ?? _defaultTimeout);

            return new Command.Boot.BootCommitReply(reply);
        }

        /// <summary>
        /// Applies the given number of committed blocks and returns the parsed reply.
        /// </summary>
        internal async Task<Command.Boot.BootApplyReply> BootApply(ushort blockCount, int? timeout = null)
        {
            var reply = await _bootCommandSender.SendRequestAndWaitResponseAsync(
                new Command.Boot.BootApplyCommand(blockCount),
                timeout ?? _defaultTimeout);

            return new Command.Boot.BootApplyReply(reply);
        }

        /// <summary>
        /// Sent without waiting for a reply.
        /// </summary>
        internal async Task BootDisconnect()
        {
            await _bootCommandSender.SendRequestAsync(
                new Command.Boot.BootDisconnectCommand());
        }

        /// <summary>
        /// STORAGE COMMANDS
        /// </summary>

        public async Task<Command.ReadStorageReply> ReadStorage(byte tableNo, ushort[] keys, int? timeout = null)
        {
            // Reads several keys of one table in a single request and returns the whole parsed
            // reply.
            var reply = await SendCommandAndWaitResponseAsync(new Command.ReadStorageCommand(tableNo, keys), timeout ?? _defaultTimeout);
            return new Command.ReadStorageReply(reply);
        }

        /// <summary>
        /// Read storage record with specified key.
        /// </summary>
        public async Task<byte[]> ReadStorage(byte tableNo, ushort key, int? timeout = null)
        {
            var reply = await ReadStorage(tableNo, new ushort[] { key }, timeout);
            // Only the first record is returned; null when the reply has no data, which the typed
            // readers below treat as missing.
            return reply.HasData ? reply.Records[0].Data : null;
        }

        public async Task<string> ReadStorageAsString(byte tableNo, ushort key, int? timeout = null)
        {
            var data = await ReadStorage(tableNo, key, timeout);
            // A missing record gives null rather than an empty string.
            if (data == null)
                return null;
            return System.Text.Encoding.UTF8.GetString(data);
        }

        public async Task<ushort> ReadStorageAsUInt16(byte tableNo, ushort key, int? timeout = null)
        {
            var data = await ReadStorage(tableNo, key, timeout);
            if (data == null || data.Length < 2)
                return 0;
            // Little-endian: bytes {0x34, 0x12} give 0x1234. Missing or shorter data gives 0,
            // which cannot be told apart from a stored zero.
            return (ushort)((data[1] << 8) | data[0]);
        }

        public async Task<uint> ReadStorageAsUInt32(byte tableNo, ushort key, int? timeout = null)
        {
            var data = await ReadStorage(tableNo, key, timeout);
            if (data == null || data.Length < 4)
                return 0;
            // Little-endian over the first four bytes: {0x78, 0x56, 0x34, 0x12} gives 0x12345678,
            // and any further bytes are ignored.
            return (uint)data[3] << 24 | (uint)data[2] << 16 | (uint)data[1] << 8 | (uint)data[0];
        }

        public async Task<ushort> WriteStorage(byte tableNo, ushort key, byte[] data, int? timeout = null)
        {
            // Wraps the single record into the batch overload and returns the first key from the
            // reply.
            var keys = await WriteStorage(tableNo, new Command.StorageRecord[] {
                new Command.StorageRecord() { Key = key, Data = data } }, timeout ?? _defaultTimeout);

            return keys.ToArray()[0];
        }

        public async Task<ushort> WriteStorage(byte tableNo, ushort key, char[] data, int? timeout = null)
        {
            // Characters are UTF-8 encoded before writing.
            return await WriteStorage(tableNo, key, System.Text.Encoding.UTF8.GetBytes(data), timeout ?? _defaultTimeout);
        }

        public async Task<ushort> WriteStorage(byte tableNo, ushort key, string str, int? timeout = null)
        {
            // The string is UTF-8 encoded; no terminator is added, so ReadStorageAsString returns
            // exactly the stored text.
            return await WriteStorage(tableNo, key, System.Text.Encoding.UTF8.GetBytes(str), timeout ?? _defaultTimeout);
        }

        public async Task<IEnumerable<ushort>> WriteStorage(byte tableNo, Command.StorageRecord[] storageRecords, int? timeout = null)
        {
            // All records go in one WriteStorageCommand, and the keys come back from the parsed
            // reply.
            var reply = await SendCommandAndWaitResponseAsync(
                new Command.WriteStorageCommand(tableNo, storageRecords), timeout ?? _defaultTimeout);
            return new Command.WriteStorageReply(reply).Keys;
        }

        public async Task DeleteStorage(byte tableNo, ushort key, int? timeout = null)
        {
            // Delegates to the array overload with a single key.
            await DeleteStorage(tableNo, new ushort[] { key }, timeout);
        }

        public async Task DeleteStorage(byte tableNo, ushort[] key, int? timeout = null)
        {
            // All keys are deleted with one command.
            var reply = await SendCommandAndWaitResponseAsync(
                new Command.DeleteStorageCommand(tableNo, key), timeout ?? _defaultTimeout);
            new Command.DeleteStorageReply(reply);
        }

        public async Task DeleteStorageTable(byte tableNo, int? timeout = null)
        {
            // First enumerates the whole table page by page to collect every key. For an empty
            // table, the delete is still sent with no keys.
            var keys = await EnumRecordsAsync(tableNo, timeout: timeout).Select(sr => sr.Key).ToArrayAsync();
            await DeleteStorage(tableNo, keys, timeout);
        }

        /// <summary>
        /// Pages through a table starting at key, replyPageSize records per request. Requests run
        /// only as the caller enumerates the returned sequence.
        /// </summary>
        public Dasync.Collections.IAsyncEnumerable<Command.StorageRecord> EnumRecordsAsync(byte tableNo, ushort key = 0, ushort replyPageSize = 10, int? timeout = null)
        {
            return new AsyncEnumerable<Command.StorageRecord>(async @yield =>
            {
                Command.ReadStorageReply reply;
                do
                {
                    var directReply = await SendCommandAndWaitResponseAsync(
                        new Command.EnumStorageCommand(tableNo, key, replyPageSize), timeout ?? _defaultTimeout);
                    reply = new Command.ReadStorageReply(directReply);

                    foreach (var r in reply.Records)
                    {
                        await @yield.ReturnAsync(r);
                    }

                    // The next request starts from the last key reported by the device.
                    key = reply.LastKey;

                } while (reply.HasData && reply.Records.Count == replyPageSize);
            });
        }

        /// <summary>
        /// Searches the table for data at the given offset, up to maxCount records per request,
        /// continuing from the last returned key.
        /// </summary>
        public Dasync.Collections.IAsyncEnumerable<Command.StorageRecord> LookupRecordsAsync(byte tableNo, byte[] data, ushort offset = 0, ushort key = 0, ushort maxCount = 10, int? timeout = null)
        {
            return new AsyncEnumerable<Command.StorageRecord>(async yield =>
            {
                Command.ReadStorageReply reply;
                do
                {
                    var directReply = await SendCommandAndWaitResponseAsync(
                        new Command.LookupStorageCommand(tableNo, key, maxCount, offset, data), timeout ?? _defaultTimeout);
                    reply = new Command.ReadStorageReply(directReply);

                    foreach (var r in reply.Records)
                    {
                        await yield.ReturnAsync(r);
                    }

                    // Unlike EnumRecordsAsync, a short page does not end the loop; only a reply
                    // without data does, so the last request always returns nothing.
                    key = reply.LastKey;

                } while (reply.HasData);
            });
        }

        /// <summary>
        /// Same paging as LookupRecordsAsync, but matching a substring; it ends only on a reply
        /// without data.
        /// </summary>
        public Dasync.Collections.IAsyncEnumerable<Command.StorageRecord> SubstringAsync(byte tableNo, string substr, ushort offset = 0, ushort key = 0, ushort maxCount = 10, int? timeout = null)
        {
            return new AsyncEnumerable<Command.StorageRecord>(async yield =>
            {
                Command.ReadStorageReply reply;
                do
                {
                    var directReply = await SendCommandAndWaitResponseAsync(
                        new Command.SubStrCommand(tableNo, key, maxCount, offset, substr), timeout ?? _defaultTimeout);
                    reply = new Command.ReadStorageReply(directReply);

                    foreach (var r in reply.Records)
                    {
                        await yield.ReturnAsync(r);
                    }

                    key = reply.LastKey;

                } while (reply.HasData);
            });
        }

        /// <summary>
        /// Asks the device for an OTP from the record at tableNo and key, and returns the parsed
        /// reply.
        /// </summary>
        public async Task<Command.GetOtpReply> GetOtp(byte tableNo, ushort key, int? timeout = null)
        {
            var reply = await SendCommandAndWaitResponseAsync(new Command.GetOtpCommand(tableNo, key), timeout ?? _defaultTimeout);
            return new Command.GetOtpReply(reply);
        }

        public async Task<Command.Fingerprint.AddFingerprintResult> AddFingerprint(bool begin, sbyte fingerprintTimeout, int? timeout = null)
        {
            // The command takes the fingerprint timeout first and the begin flag second, the
            // reverse of this method's parameters.
            var reply = await SendCommandAndWaitResponseAsync(new Command.Fingerprint.AddFingerpringCommand(fingerprintTimeout, begin), timeout ?? _defaultTimeout);
            return new Command.Fingerprint.AddFingerprintResult(new Command.Fingerprint.AddFingerprintReply(reply));
        }

        /// <summary>
        /// Returns only the status field of the cancel reply.
        /// </summary>
        public async Task<FingerprintStatus> CancelFingerprintOperation(sbyte fingerprintTimeout, int? timeout = null)
        {
            var reply = await SendCommandAndWaitResponseAsync(new Command.Fingerprint.CancelFingerprintOperationCommand(fingerprintTimeout), timeout ?? _defaultTimeout);
            return new Command.Fingerprint.CancelFingerprintOperationReply(reply).Status;
        }

        /// <summary>
        /// Passes both sbyte arguments through and wraps the parsed reply in a search result.
        /// </summary>
        public async Task<Command.Fingerprint.FingerprintSearchResult> SearchFingerprint(sbyte fingerprintTimeout, sbyte useAsPin, int? timeout = null)
        {
            var reply = await SendCommandAndWaitResponseAsync(new Command.Fingerprint.FingerprintSearchCommand(fingerprintTimeout, useAsPin), timeout ?? _defaultTimeout);
            return new Command.Fingerprint.FingerprintSearchResult(new Command.Fingerprint.FingerpringSearchReply(reply));
        }

        /// <summary>
        /// Reads fingerprint information and wraps the parsed reply.
        /// </summary>
        public async Task<Command.Fingerprint.FingerprintInfo> GetFingerprintInfo(int? timeout = null)
        {
            var reply = await SendCommandAndWaitResponseAsync(new Command.Fingerprint.GetFingerprintInfoCommand(), timeout ?? _defaultTimeout);
            return new Command.Fingerprint.FingerprintInfo(new Command.Fingerprint.GetFingerprintInfoReply(reply));
        }

        public async Task<Command.Fingerprint.RemoveFingerprintResult> RemoveFingerprint(sbyte id, sbyte fingerprintTimeout, int? timeout = null)
        {
            // The command takes the fingerprint timeout before the id, the reverse of this
            // method's parameters.
            var reply = await SendCommandAndWaitResponseAsync(new Command.Fingerprint.RemoveFingerprintCommand(fingerprintTimeout, id), timeout ?? _defaultTimeout);

            return new Command.Fingerprint.RemoveFingerprintResult(new Command.Fingerprint.RemoveFingerptintReply(reply));
        }

        /// <summary>
        /// Returns only the status from the clear reply; progress can also arrive through
        /// FingerprintStateChanged.
        /// </summary>
        public async Task<FingerprintStatus> ClearFingerprints(sbyte fingerprintTimeout, int? timeout = null)
        {
            var reply = await SendCommandAndWaitResponseAsync(new Command.Fingerprint.ClearFingerprintsCommand(fingerprintTimeout), timeout ?? _defaultTimeout);
            return new Command.Fingerprint.ClearFingerprintsReply(reply).Status;
        }
        #endregion

        /// <summary>
        /// Tracks whether Dispose has already run so the second call does nothing.
        /// </summary>
        private bool disposed = false;

        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Handlers are detached before the sender is disposed, so controller events no
                    // longer reach this instance.
                    UnsubscribeFromQueueAndConnectionEvents();
                    _commandSender.Dispose();
                }
            }

            disposed = true;
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            // There is no finalizer; the disposing flag is always true on this path.
            Dispose(true);
        }

        public async Task AddOrUpdateRFIDRecord(RFIDRecord rfid)
        {
            // Data accepted by BitUtils is padded to exactly five bytes; anything else throws
            // ArgumentException before any command is sent.
            if (Utils.BitUtils.IsArrayFiveBytesOrLess(rfid.Data))
            {
                var InitialRFID = rfid.Data;
                var FiveByteRFID = new byte[5];
                // Copies at most five bytes; shorter data is zero-padded, so {0xA1, 0xB2, 0xC3}
                // becomes {0xA1, 0xB2, 0xC3, 0x00, 0x00}.
                Array.Copy(InitialRFID, FiveByteRFID, Math.Min(InitialRFID.Length, 5));
                // The padded array replaces the caller's rfid.Data, so the caller's object changes
                // too.
                rfid.Data = FiveByteRFID;
                // Written to the RFID table under rfid.Id with the default timeout.
                await WriteStorage((byte)StorageTable.RFID, rfid.Id, rfid.Data);
            }
            else
                throw new System.ArgumentException("Data more then 5 bytes");
        }

        public async Task DeleteRFIDRecord(ushort id)
        {
            // Deletes the single record with this id from the RFID table.
            await DeleteStorage((byte)StorageTable.RFID, id);
        }

        public async Task<List<RFIDRecord>> ReadRFIDRecords()
        {
            var RFIDTable = new List<RFIDRecord>();

            // Reads the whole RFID table in pages of 10 and turns each record into an RFIDRecord
            // with its key as Id.
            await EnumRecordsAsync((byte)StorageTable.RFID)
                    .ForEachAsync(x => RFIDTable.Add(new RFIDRecord { Id = x.Key, Data = x.Data }));
                    
            return RFIDTable;
        }
    }
}
