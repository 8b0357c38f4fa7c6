/*
 * Presents one channel of a device reached over a shared connection controller as a device object
 * that mirrors state and relays commands. The constructor only takes the device's connection.
 * Initialize must run before any command is sent, because it creates the channel-bound
 * CommandSender and subscribes to connection events. Incoming connection events go to the
 * Connection_* handlers, which parse the raw bytes and assign typed properties. Most setters
 * notify only on a real change, raising PropertyChanged and sometimes a specific event. Shutdown
 * removes the subscriptions and disposes the sender, and a concurrent dictionary holds
 * caller-defined properties.
 */
using Valvavan.SDK.Communication.BLE;
using Valvavan.SDK.Communication.Command;
using Valvavan.SDK.Communication.Command.Fingerprint;
using Valvavan.SDK.Communication.Connection;
using Valvavan.SDK.Communication.Device;
using Valvavan.SDK.Communication.Device.Exchange;
using Valvavan.SDK.Communication.Interfaces;
using Valvavan.SDK.Communication.Logging;
using Valvavan.SDK.Communication.Utils;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Valvavan.SDK.Communication.Remote
{
    public partial class RemoteDeviceProxy : IRemoteDeviceProxy, IDevice, IDeviceStorage
    {
        private readonly Logger _log;
        private readonly IConnectionController _connectionController;
        /// <summary>
        /// Null until Initialize runs, so the send methods and Shutdown depend on Initialize having
        /// been called first.
        /// </summary>
        private CommandSender _commandSender;
        /// <summary>
        /// Holds the value produced by BleUtils.RssiToProximity from the last state reply, and is
        /// reset to 0 on disconnect.
        /// </summary>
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
        private DateTime _deviceTime;
        private ushort _maxMessageSize;
        /// <summary>
        /// Counter from the device's state replies, and any change to it is surfaced as
        /// StorageModified.
        /// </summary>
        private byte _storageUpdateCounter;
        /// <summary>
        /// Null until the first state reply and again after a disconnect, which the AccessLevel
        /// setter treats as not authorized.
        /// </summary>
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

        #region Event Handlers

        public event EventHandler<sbyte> RssiReceived;
        public event EventHandler<sbyte> BatteryChanged;
        public event EventHandler<double> ProximityChanged;
        public event EventHandler<EventArgs> Initialized;
        public event EventHandler<EventArgs> Authorized;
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
        #endregion

        #region Public Properties

        /// <summary>
        /// Assigned only by Initialize, from the connection id combined with the channel number.
        /// </summary>
        public string Id { get; private set; }
        public string Name => _connectionController.Name;
       
        public bool IsConnected => _connectionController.State == ConnectionState.Connected;
        public bool IsBoot => _connectionController.IsBoot();

        public string Mac => _connectionController.Mac;

        public byte ChannelNo { get; private set; }

        public string SerialNo => Device.SerialNo;

        /// <summary>
        /// Unlike most properties here, the setter is public, so callers outside the class can
        /// assign the model code.
        /// </summary>
        public string DeviceModelCode
        {
            get => _deviceModelCode;
            set
            {
                // The inequality check means repeated state replies carrying the same value raise
                // no notification, and most properties below follow the same pattern.
                if (_deviceModelCode != value)
                {
                    _deviceModelCode = value;
                    InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(DeviceModelCode), _log);
                }
            }
        }

        public Version FirmwareVersion
        {
            get => _firmwareVersion;
            protected set
            {
                if (_firmwareVersion != value)
                {
                    _firmwareVersion = value;
                    InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(FirmwareVersion), _log);
                }
            }
        }

        public Version BootloaderVersion
        {
            get => _bootloaderVersion;
            protected set
            {
                if (_bootloaderVersion != value)
                {
                    _bootloaderVersion = value;
                    InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(BootloaderVersion), _log);
                }
            }
        }

        public uint StorageTotalSize
        {
            get => _storageTotalSize;
            protected set
            {
                if (_storageTotalSize != value)
                {
                    _storageTotalSize = value;
                    InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(StorageTotalSize), _log);
                }
            }
        }

        public uint StorageFreeSize
        {
            get => _storageFreeSize;
            protected set
            {
                if (_storageFreeSize != value)
                {
                    _storageFreeSize = value;
                    InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(StorageFreeSize), _log);
                }
            }
        }

        public uint StorageTimestamp
        {
            get => _storageTimestamp;
            protected set
            {
                if (_storageTimestamp != value)
                {
                    _storageTimestamp = value;
                    InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(StorageTimestamp), _log);
                }
            }
        }

        public bool IsInitialized
        {
            get => _isInitialized;
            protected set
            {
                if (_isInitialized != value)
                {
                    _isInitialized = value;
                    // Initialized is raised only on the false-to-true transition and before
                    // PropertyChanged; dropping back to false only raises PropertyChanged.
                    if (_isInitialized)
                        InvokeUtils.SafeInvoke(Initialized, this, EventArgs.Empty, _log);
                    InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(IsInitialized), _log);
                }
            }
        }

        public bool IsAuthorized
        {
            get => _isAuthorized;
            protected set
            {
                if (_isAuthorized != value)
                {
                    _isAuthorized = value;
                    // As with IsInitialized, Authorized fires only when authorization is gained,
                    // never when it is lost.
                    if (_isAuthorized)
                        InvokeUtils.SafeInvoke(Authorized, this, EventArgs.Empty, _log);
                    InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(IsAuthorized), _log);
                }
            }
        }

        public bool IsErrorState
        {
            get => _isErrorState;
            protected set
            {
                if (_isErrorState != value)
                {
                    _isErrorState = value;
                    // Leaving the error state clears ErrorMessage through its own setter, so its
                    // PropertyChanged arrives before the one for IsErrorState.
                    if (!_isErrorState)
                        ErrorMessage = null;
                    InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(IsErrorState), _log);
                }
            }
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            protected set
            {
                if (_errorMessage != value)
                {
                    _errorMessage = value;
                    InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(ErrorMessage), _log);
                }
            }
        }

        public double Proximity
        {
            get => _proximity;
            protected set
            {
                // The comparison is exact on doubles, so any tiny difference in the converted RSSI
                // counts as a change and raises both events.
                if (_proximity != value)
                {
                    _proximity = value;
                    InvokeUtils.SafeInvoke(ProximityChanged, this, _proximity, _log);
                    InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(Proximity), _log);
                }
            }
        }

        public sbyte Battery
        {
            get => _battery;
            protected set
            {
                if (_battery != value)
                {
                    _battery = value;
                    InvokeUtils.SafeInvoke(BatteryChanged, this, _battery, _log);
                    InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(Battery), _log);
                }
            }
        }

        public AccessLevel AccessLevel
        {
            get => _accessLevel;
            protected set
            {
                // A null current value always counts as a change, so assigning null while already
                // null still raises AccessLevelChanged and PropertyChanged, as on a repeated
                // disconnect.
                if (_accessLevel == null || !_accessLevel.Equals(value))
                {
                    // The old lock state is captured before the field is overwritten, so Locked
                    // can be raised only on a transition into the locked state.
                    bool wasLocked = _accessLevel?.IsLocked ?? false;

                    _accessLevel = value;
                    InvokeUtils.SafeInvoke(AccessLevelChanged, this, _accessLevel, _log);
                    InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(AccessLevel), _log);

                    // IsAuthorized is derived here rather than set directly, so it always follows
                    // the newest access level and becomes false when the level is cleared.
                    if (_accessLevel != null)
                        IsAuthorized = _accessLevel.IsAllOk;
                    else
                        IsAuthorized = false;

                    // For example, a previous level of null or unlocked followed by a locked level
                    // raises Locked, while two locked levels in a row raise nothing here.
                    if (!wasLocked && _accessLevel != null && _accessLevel.IsLocked)
                        InvokeUtils.SafeInvoke(Locked, this, EventArgs.Empty, _log);
                }
            }
        }

        public byte StorageUpdateCounter
        {
            get => _storageUpdateCounter;
            protected set
            {
                if (_storageUpdateCounter != value)
                {
                    // The byte counter wraps, so a step from 255 to 0 still differs and still
                    // raises StorageModified after PropertyChanged.
                    _storageUpdateCounter = value;
                    InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(StorageUpdateCounter), _log);
                    InvokeUtils.SafeInvoke(StorageModified, this, EventArgs.Empty, _log);
                }
            }
        }

        public DateTime DeviceTime
        {
            get => _deviceTime;
            protected set
            {
                if (_deviceTime != value)
                {
                    _deviceTime = value;
                    InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(DeviceTime), _log);
                }
            }
        }

        public ushort MaxMessageSize
        {
            get => _maxMessageSize;
            protected set
            {
                if (_maxMessageSize != value)
                {
                    _maxMessageSize = value;
                    InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(MaxMessageSize), _log);
                }
            }
        }

        public sbyte OtherConnections
        {
            get => _otherConnections;
            set
            {
                if (_otherConnections != value)
                {
                    _otherConnections = value;
                    InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(OtherConnections), _log);
                }
            }
        }

        /// <summary>
        /// IsLocked is computed and has no field, which is why both lock setters also announce
        /// IsLocked.
        /// </summary>
        public bool IsLocked => IsLockedByCode || IsLockedByPin;

        public bool IsLockedByCode
        {
            get => _isLockedByCode;
            set
            {
                if (_isLockedByCode != value)
                {
                    _isLockedByCode = value;
                    // IsLocked is announced even when its value does not move, for example when
                    // the pin lock is already set and the code lock turns on.
                    InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(IsLocked), _log);
                    InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(IsLockedByCode), _log);
                }
            }
        }

        public bool IsLockedByPin
        {
            get => _isLockedByPin;
            set
            {
                if (_isLockedByPin != value)
                {
                    _isLockedByPin = value;
                    InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(IsLocked), _log);
                    InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(IsLockedByPin), _log);
                }
            }
        }

        public bool IsCanUnlock
        {
            get => _isCanUnlock;
            set
            {
                if (_isCanUnlock != value)
                {
                    _isCanUnlock = value;
                    InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(IsCanUnlock), _log);
                }
            }
        }

        public byte UnlockAttemptsRemain
        {
            get => _unlockAttemptsRemain;
            set
            {
                if (_unlockAttemptsRemain != value)
                {
                    _unlockAttemptsRemain = value;
                    InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(UnlockAttemptsRemain), _log);
                }
            }
        }

        public byte MinPinLength
        {
            get => _minPinLength;
            set
            {
                if (_minPinLength != value)
                {
                    _minPinLength = value;
                    InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(MinPinLength), _log);
                }
            }
        }

        public byte PinAttemptsRemain
        {
            get => _pinAttemptsRemain;
            protected set
            {
                if (_pinAttemptsRemain != value)
                {
                    _pinAttemptsRemain = value;
                    InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(PinAttemptsRemain), _log);
                }
            }
        }

        public LicenseInfo LicenseInfo
        {
            get => _licenseInfo;
            private set
            {
                // As with AccessLevel, a null current value always counts as changed, so the first
                // assignment always notifies.
                if (_licenseInfo == null || !_licenseInfo.Equals(value))
                {
                    _licenseInfo = value;
                    InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(LicenseInfo), _log);
                }
            }
        }

        public byte EccCurve
        {
            get => _eccCurve;
            private set
            {
                if (_eccCurve != value)
                {
                    _eccCurve = value;
                    InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(EccCurve), _log);
                }
            }
        }

        /// <summary>
        /// Exposes the same controller the device owns, which this proxy shares rather than
        /// creates.
        /// </summary>
        public IConnectionController DeviceConnection { get => _connectionController; }
        public Device.Device Device { get; }

        /// <summary>
        /// A single instance is handed to StateReply.GetDeviceState on every state reply and then
        /// read back, so its contents reflect only the most recent reply.
        /// </summary>
        private readonly DeviceState _deviceState = new DeviceState();
        /// <summary>
        /// Concurrent so that user properties can be read and written from different threads
        /// without extra locking.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> _userProperties = new ConcurrentDictionary<string, object>();

        #endregion
        #region Constructor and Initialization

        /// <summary>
        /// No events are subscribed here and no sender is built; those wait for Initialize, which
        /// supplies the channel.
        /// </summary>
        public RemoteDeviceProxy(Device.Device device, ILog log)
        {
            _log = new Logger("RemoteDeviceProxy", log);
            Device = device;
            _connectionController = Device.DeviceConnection;
        }

        /// <summary>
        /// These handlers are the only path by which connection data reaches this proxy's
        /// properties and events.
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
        /// Removes exactly the delegates added in SubscribeToQueueAndConnectionEvents, so after
        /// Shutdown the controller no longer calls into this instance.
        /// </summary>
        void UnsubscribeFromQueueAndConnectionEvents()
        {
            _connectionController.ConnectionStateChanged -= Connection_ConnectionStateChanged;
            _connectionController.DeviceStateChanged -= Connection_DeviceStateChanged;
            _connectionController.OperationCancelled -= Connection_OperationCancelled;
            _connectionController.WipeFinished -= Connection_DeviceWipeFinished;
            _connectionController.FingerprintStateChanged -= Connection_FingerprintStateChanged;
        }

        // Must be called to set proper channel number and ecc curve
        public void Initialize(byte channel)
        {
            // ChannelNo and EccCurve are assigned before the CommandSender is built because the
            // sender receives both values in its constructor.
            ChannelNo = channel;
            EccCurve = Device.EccCurve;
            Id = BleUtils.ConnectionIdToChannelId(Device.DeviceConnection.Id, channel);
            _commandSender = new CommandSender(_connectionController, ChannelNo, EccCurve, _log.Log);
            SubscribeToQueueAndConnectionEvents();
        }

        public async Task<RemoteCommandResponse> SendCommandAndWaitResponseAsync(RemoteCommand command, int timeout)
        {
            // The connection state is checked first, so a disconnected device fails at once with
            // BleConnectionNotConnected instead of waiting for the timeout.
            if (!IsConnected)
                throw new ValvavanException(ValvavanErrorCode.BleConnectionNotConnected);
            try
            {
                return await _commandSender.RelayCommandAndWaitResponse(command, timeout);
            }
            catch (ValvavanException ex) when (ex.ErrorCode == ValvavanErrorCode.BleResponseTimeout)
            {
                // Only a response timeout puts the proxy into the error state and raises
                // DeviceInstanceInvalidated; other exceptions propagate with no change in state.
                SetErrorState(ex.Message);
                // A bare throw rethrows the original exception with its stack trace intact, after
                // the error state has been recorded.
                throw;
            }
        }

        public async Task SendControlCommand(ControlCommand command)
        {
            if (!IsConnected)
                throw new ValvavanException(ValvavanErrorCode.BleConnectionNotConnected);
            // Control commands use SendCommand, which does not wait for a response, and there is
            // no timeout handling here.
            await _commandSender.SendCommand(command);
        }

        /// <summary>
        /// All of the work is synchronous, so a completed task is returned.
        /// </summary>
        public Task Shutdown(bool cleanEncryption)
        {
            UnsubscribeFromQueueAndConnectionEvents();
            _commandSender.Dispose();

            return Task.CompletedTask;
        }
        #endregion

        /// <summary>
        /// The flag and message are set before DeviceInstanceInvalidated is raised, so handlers
        /// already see IsErrorState true and the message.
        /// </summary>
        void SetErrorState(string errorMessage)
        {
            IsErrorState = true;
            ErrorMessage = errorMessage;
            InvokeUtils.SafeInvoke(DeviceInstanceInvalidated, this, new DeviceInstanceInvalidatedEventArgs(), _log);
        }

        #region Event Handlers

        /// <summary>
        /// ConnectionStateChanged is raised first, then Connected or Disconnected, and the
        /// IsConnected notification comes last, after any cached values are reset.
        /// </summary>
        void Connection_ConnectionStateChanged(object sender, EventArgs e)
        {
            InvokeUtils.SafeInvoke(ConnectionStateChanged, this, EventArgs.Empty, _log);
            if (IsConnected)
                InvokeUtils.SafeInvoke(Connected, this, EventArgs.Empty, _log);
            else
            {
                InvokeUtils.SafeInvoke(Disconnected, this, EventArgs.Empty, _log);
                // On disconnect the cached proximity, battery and initialization state are reset
                // to their defaults, each raising its own change notifications.
                Proximity = 0;
                Battery = 0;
                IsInitialized = false;
                AccessLevel = null; // clears IsAuthorized too, so that it is computed again after a reconnect
            }
            InvokeUtils.SafeInvoke(PropertyChanged, this, nameof(IsConnected), _log);
        }

        void Connection_DeviceStateChanged(object sender, byte[] data)
        {
            // ChannelNo is passed so that the parser can pick out the part of the state that
            // applies to this proxy's channel.
            StateReply.GetDeviceState(_deviceState, data, ChannelNo);

            // Button presses are raised before any property is updated, and only when a code other
            // than None arrived.
            if (_deviceState.Button != ButtonPressCode.None)
                InvokeUtils.SafeInvoke(ButtonPressed, this, _deviceState.Button, _log);

            // The RSSI is exposed only as proximity here; no RssiReceived event is raised in this
            // handler.
            Proximity = BleUtils.RssiToProximity(_deviceState.Rssi);
            Battery = _deviceState.Battery;
            AccessLevel = _deviceState.AccessLevel;
            PinAttemptsRemain = _deviceState.PinAttemptsRemain;
            StorageUpdateCounter = _deviceState.StorageUpdateCounter;
            OtherConnections = _deviceState.OtherConnections;
            // DeviceStateChanged comes last, so its handlers see every property already updated
            // from the same reply.
            InvokeUtils.SafeInvoke(DeviceStateChanged, this, new DeviceStateEventArgs(_deviceState), _log);
        }

        void Connection_OperationCancelled(object sender, EventArgs e)
        {
            InvokeUtils.SafeInvoke(OperationCancelled, this, EventArgs.Empty, _log);
        }

        void Connection_DeviceWipeFinished(object sender, FwWipeStatus status)
        {
            InvokeUtils.SafeInvoke(WipeFinished, this, new WipeFinishedEventtArgs(status), _log);
        }

        void Connection_FingerprintStateChanged(object sender, byte[] data)
        {
            // The raw fingerprint reply is parsed, and its fields are copied into a
            // FingerprintState that is handed to subscribers.
            var fpState = new FinterprintStateReply(data);
            var state = new FingerprintState()
            {
                Status = fpState.Status,
                Id = fpState.Id,
                MatchScore = fpState.MatchScore,
                Data = fpState.Data
            };
            InvokeUtils.SafeInvoke(FingerprintStateChanged, this,
                new FingerprintStateEventArgs(state), _log);
        }

        void CommandQueue_TransmitErrorOccured(object sender, ValvavanErrorCode e)
        {
            // The name of the error code's enum value becomes the error message.
            SetErrorState(e.ToString());
        }
        #endregion

        public T GetUserProperty<T>(string property)
        {
            // A stored value whose type is not T makes the cast throw InvalidCastException, while
            // a missing key returns default(T), for example 0 for int or null for reference types.
            if (_userProperties.TryGetValue(property, out object val))
                return (T)val;
            return default(T);
        }

        public void SetUserProperty<T>(string property, T value)
        {
            // An existing key is overwritten. PropertyChanged is raised with the caller's key as
            // the property name every time, even when the value is unchanged, unlike the typed
            // properties above.
            _userProperties.AddOrUpdate(property, value, (k, v) => value);
            InvokeUtils.SafeInvoke(PropertyChanged, this, property, _log);
        }
    }
}
