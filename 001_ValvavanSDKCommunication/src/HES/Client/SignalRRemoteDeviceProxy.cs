/*
 * Mirrors a locally connected device to a remote host over a SignalR hub connection. The host
 * invokes methods on the hub to push encrypted remote commands and control commands, which are
 * relayed to the device through its own connection controller; encrypted replies go back through
 * the hub. The constructor copies the wrapped Device's current property values and builds the hub
 * connection. Initialize creates the CommandSender and subscribes to controller events, and the
 * hub handlers and Shutdown both use that sender. Controller events update change-notifying
 * properties and are re-raised as this object's own events.
 */
using Valvavan.SDK.Communication.BLE;
using Valvavan.SDK.Communication.Device;
using Valvavan.SDK.Communication.Device.Exchange;
using Valvavan.SDK.Communication.HES.Client.Authentication;
using Valvavan.SDK.Communication.Interfaces;
using Valvavan.SDK.Communication.Logging;
using Valvavan.SDK.Communication.Remote;
using Valvavan.SDK.Communication.Utils;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;

namespace Valvavan.SDK.Communication.HES.Client
{
    /// <summary>
    /// Represents a remote device that is persistently available on a remote host - 
    /// also communicates with a device remotely via HES Service
    /// </summary>
    public partial class SignalRRemoteDeviceProxy : IRemoteDeviceProxy
    {
        /// <summary>
        /// Tagged with the class name and passed to the SafeInvoke calls that raise events, as well
        /// as to the CommandSender created in Initialize.
        /// </summary>
        readonly Logger _log;
        readonly int _defaultTimeout;
        /// <summary>
        /// Built once in the constructor, where its server-invoked handlers are also registered;
        /// Start opens it and Shutdown stops it.
        /// </summary>
        readonly HubConnection _hubConnection;
        /// <summary>
        /// Taken from the wrapped device; it supplies Name, Mac, the boot flag and the live
        /// connection state, and it raises the events this proxy forwards.
        /// </summary>
        readonly IConnectionController _connectionController;
        /// <summary>
        /// Created in Initialize rather than in the constructor, so it is null until Initialize has
        /// run.
        /// </summary>
        CommandSender _commandSender;
        /// <summary>
        /// Backing fields for the properties below. Each setter writes and raises events only when
        /// the new value differs, so assigning the current value again is silent.
        /// </summary>
        double _proximity;
        sbyte _battery;
        bool _isErrorState;
        string _errorMessage;
        bool _isInitialized;
        bool _isAuthorized;
        uint _storageFreeSize;
        uint _storageTotalSize;
        uint _storageTimestamp;
        string _deviceModelCode;
        Version _firmwareVersion;
        Version _bootloaderVersion;
        string _serialNo;
        DateTime _deviceTime;
        ushort _maxMessageSize;
        byte _storageUpdateCounter;
        AccessLevel _accessLevel;
        sbyte _otherConnections;
        bool _isLockedByCode;
        bool _isLockedByPin;
        bool _isCanUnlock;
        byte _minPinLength;
        byte _pinAttemptsRemain;
        byte _unlockAttemptsRemain;
        LicenseInfo _licenseInfo;
        byte _eccCurve;

        #region IDevice
        /// <summary>
        /// Set by Initialize from the controller's connection id and the channel number; it is null
        /// before that.
        /// </summary>
        public string Id { get; private set; }

        public string Name => _connectionController.Name;
        /// <summary>
        /// Read from the controller on every access rather than cached, so it changes as soon as
        /// the controller state does.
        /// </summary>
        public bool IsConnected => _connectionController.State == ConnectionState.Connected;
        public bool IsBoot => _connectionController.IsBoot();
        public string Mac => _connectionController.Mac;
        public byte ChannelNo { get; private set; }

        public string SerialNo
        {
            get => _serialNo;
            protected set
            {
                if (_serialNo != value)
                {
                    _serialNo = value;
                    PropertyChanged.SafeInvoke(this, nameof(SerialNo), _log);
                }
            }
        }
        public string DeviceModelCode
        {
            get => _deviceModelCode;
            protected set
            {
                if (_deviceModelCode != value)
                {
                    _deviceModelCode = value;
                    PropertyChanged.SafeInvoke(this, nameof(DeviceModelCode), _log);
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
                    PropertyChanged.SafeInvoke(this, nameof(FirmwareVersion), _log);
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
                    PropertyChanged.SafeInvoke(this, nameof(BootloaderVersion), _log);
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
                    PropertyChanged.SafeInvoke(this, nameof(StorageTotalSize), _log);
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
                    PropertyChanged.SafeInvoke(this, nameof(StorageFreeSize), _log);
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
                    PropertyChanged.SafeInvoke(this, nameof(StorageTimestamp), _log);
                }
            }
        }
        /// <summary>
        /// Initialized is raised only on a false-to-true change, and before PropertyChanged; a
        /// change to false raises only PropertyChanged.
        /// </summary>
        public bool IsInitialized
        {
            get => _isInitialized;
            protected set
            {
                if (_isInitialized != value)
                {
                    _isInitialized = value;
                    if (_isInitialized)
                        Initialized.SafeInvoke(this, EventArgs.Empty, _log);
                    PropertyChanged.SafeInvoke(this, nameof(IsInitialized), _log);
                }
            }
        }
        /// <summary>
        /// Driven by the AccessLevel setter. The Authorized event fires only when the value turns
        /// true.
        /// </summary>
        public bool IsAuthorized
        {
            get => _isAuthorized;
            protected set
            {
                if (_isAuthorized != value)
                {
                    _isAuthorized = value;
                    if (_isAuthorized)
                        Authorized.SafeInvoke(this, EventArgs.Empty, _log);
                    PropertyChanged.SafeInvoke(this, nameof(IsAuthorized), _log);
                }
            }
        }
        /// <summary>
        /// Leaving the error state clears ErrorMessage first, so ErrorMessage's PropertyChanged is
        /// raised before the one for IsErrorState.
        /// </summary>
        public bool IsErrorState
        {
            get => _isErrorState;
            protected set
            {
                if (_isErrorState != value)
                {
                    _isErrorState = value;

                    if (!_isErrorState)
                        ErrorMessage = null;

                    PropertyChanged.SafeInvoke(this, nameof(IsErrorState), _log);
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
                    PropertyChanged.SafeInvoke(this, nameof(ErrorMessage), _log);
                }
            }
        }
        /// <summary>
        /// Exact double comparison, so any difference, however small, raises ProximityChanged
        /// followed by PropertyChanged.
        /// </summary>
        public double Proximity
        {
            get => _proximity;
            protected set
            {
                if (_proximity != value)
                {
                    _proximity = value;
                    ProximityChanged.SafeInvoke(this, _proximity, _log);
                    PropertyChanged.SafeInvoke(this, nameof(Proximity), _log);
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
                    BatteryChanged.SafeInvoke(this, _battery, _log);
                    PropertyChanged.SafeInvoke(this, nameof(Battery), _log);
                }
            }
        }
        /// <summary>
        /// Besides storing the level, this setter recomputes IsAuthorized and detects the
        /// transition into the locked state.
        /// </summary>
        public AccessLevel AccessLevel
        {
            get => _accessLevel;
            protected set
            {
                // While the current level is null the block always runs, even when null is
                // assigned again. For example, a second disconnect while already null re-raises
                // AccessLevelChanged and PropertyChanged with null.
                if (_accessLevel == null || !_accessLevel.Equals(value))
                {
                    // The old lock state is captured before the field is overwritten, and a null
                    // level counts as not locked.
                    bool prevLockedState = _accessLevel?.IsLocked ?? false;

                    _accessLevel = value;
                    AccessLevelChanged.SafeInvoke(this, _accessLevel, _log);
                    PropertyChanged.SafeInvoke(this, nameof(AccessLevel), _log);
                    // A null level gives false, so clearing the level also clears authorization.
                    IsAuthorized = _accessLevel?.IsAllOk ?? false;

                    // Locked fires only on an unlocked-to-locked change. Going from locked to
                    // locked, or from locked to unlocked, raises nothing here.
                    if (!prevLockedState && (_accessLevel?.IsLocked ?? false))
                        Locked.SafeInvoke(this, EventArgs.Empty, _log);
                }
            }
        }
        /// <summary>
        /// Any change to the device-reported counter raises StorageModified after PropertyChanged,
        /// including a byte wrap such as 255 to 0.
        /// </summary>
        public byte StorageUpdateCounter
        {
            get => _storageUpdateCounter;
            protected set
            {
                if (_storageUpdateCounter != value)
                {
                    _storageUpdateCounter = value;
                    PropertyChanged.SafeInvoke(this, nameof(StorageUpdateCounter), _log);
                    StorageModified.SafeInvoke(this, EventArgs.Empty, _log);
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
                    PropertyChanged.SafeInvoke(this, nameof(DeviceTime), _log);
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
                    PropertyChanged.SafeInvoke(this, nameof(MaxMessageSize), _log);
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
                    PropertyChanged.SafeInvoke(this, nameof(OtherConnections), _log);
                }
            }
        }
        /// <summary>
        /// Computed rather than stored. Both lock setters raise PropertyChanged for IsLocked even
        /// when the combined value stays the same, for example when the code lock turns on while
        /// the PIN lock is already on.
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
                    PropertyChanged.SafeInvoke(this, nameof(IsLocked), _log);
                    PropertyChanged.SafeInvoke(this, nameof(IsLockedByCode), _log);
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
                    PropertyChanged.SafeInvoke(this, nameof(IsLocked), _log);
                    PropertyChanged.SafeInvoke(this, nameof(IsLockedByPin), _log);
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
                    PropertyChanged.SafeInvoke(this, nameof(IsCanUnlock), _log);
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
                    PropertyChanged.SafeInvoke(this, nameof(UnlockAttemptsRemain), _log);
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
                    PropertyChanged.SafeInvoke(this, nameof(MinPinLength), _log);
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
                    PropertyChanged.SafeInvoke(this, nameof(PinAttemptsRemain), _log);
                }
            }
        }
        /// <summary>
        /// Same null rule as AccessLevel: while the current value is null, any assignment raises
        /// PropertyChanged.
        /// </summary>
        public LicenseInfo LicenseInfo
        {
            get => _licenseInfo;
            private set
            {
                if (_licenseInfo == null || !_licenseInfo.Equals(value))
                {
                    _licenseInfo = value;
                    PropertyChanged.SafeInvoke(this, nameof(LicenseInfo), _log);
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
                    PropertyChanged?.SafeInvoke(this, nameof(EccCurve), _log);
                }
            }
        }

        // Events
        public event EventHandler HubConnectionClosed;

        public event EventHandler<sbyte> RssiReceived;
        public event EventHandler<sbyte> BatteryChanged;
        public event EventHandler<double> ProximityChanged;

        public event EventHandler<EventArgs> Initialized;
        public event EventHandler<EventArgs> Authorized;
        /// <summary>
        /// Raised by SetErrorState after the error flag and message are set.
        /// </summary>
        public event EventHandler<DeviceInstanceInvalidatedEventArgs> DeviceInstanceInvalidated;

        public event EventHandler<string> PropertyChanged;
        public event EventHandler<AccessLevel> AccessLevelChanged;
        public event EventHandler<EventArgs> Locked;

        #endregion

        #region IDevice Meaingless properties
        public IConnectionController DeviceConnection => _connectionController;
        public Device.Device Device { get; }
        #endregion

        #region IDeviceStorage Events
        public event EventHandler<EventArgs> StorageModified;
        #endregion

        #region IEncryptedConnection Events
        public event EventHandler<EventArgs> Connected;
        public event EventHandler<EventArgs> ConnectionStateChanged;
        public event EventHandler<DeviceStateEventArgs> DeviceStateChanged;
        public event EventHandler<EventArgs> Disconnected;
        public event EventHandler<ButtonPressCode> ButtonPressed;
        public event EventHandler<EventArgs> OperationCancelled;
        public event EventHandler<WipeFinishedEventtArgs> WipeFinished;
        public event EventHandler<FingerprintStateEventArgs> FingerprintStateChanged;
        #endregion

        /// <summary>
        /// A single instance reused for every state report. Each report overwrites it in place, and
        /// the same object is handed to DeviceStateChanged handlers.
        /// </summary>
        readonly DeviceState _deviceState = new DeviceState();
        /// <summary>
        /// Arbitrary caller-defined values keyed by name. The concurrent dictionary allows reads
        /// and writes from different threads.
        /// </summary>
        readonly ConcurrentDictionary<string, object> _userProperties = new ConcurrentDictionary<string, object>();


        /// <summary>
        /// The device must already have its connection controller and properties populated, because
        /// they are read here before any hub activity.
        /// </summary>
        public SignalRRemoteDeviceProxy(Device.Device device, string hesAddress, string workstationId, IAuthTokenProvider authTokenProvider, ILog log)
        {
            _log = new Logger(nameof(SignalRRemoteDeviceProxy), log);
            _connectionController = device.DeviceConnection;
            _defaultTimeout = 10000;

            Device = device;
            // Copies a snapshot of the device's values through the setters, so the change checks
            // apply to them as well.
            SetProperties();

            // Ensures a trailing slash so that appending "deviceHub" produces a separate path
            // segment instead of joining it onto the last segment of the address.
            StringUtils.EnsureTrailingChar(ref hesAddress, "/");

            _hubConnection = new HubConnectionBuilder()
                .WithUrl(hesAddress + "deviceHub", options =>
                {
                    // These headers identify the device by serial number and identify the
                    // workstation on the hub's connection requests.
                    options.Headers["DeviceId"] = device.SerialNo;
                    options.Headers["WorkstationId"] = workstationId;
                    // The HTTP handler comes from EndpointCertificateManager, which governs how
                    // the hub endpoint is reached.
                    options.HttpMessageHandlerFactory = EndpointCertificateManager.ConfigureHandler;
                    // Authorization token provider
                    options.AccessTokenProvider = () => authTokenProvider.GetToken(hesAddress);
                })
                .Build();

            // The hub method names are taken from nameof of the local methods, so renaming those
            // methods changes the names the server must invoke. The returned Task is not awaited,
            // so the callback returns at once, and failures are handled inside the method.
            _hubConnection.On<RemoteCommand>(nameof(SendRemoteCommand), (encryptedRequest) =>
            {
                SendCommandAndWaitResponseAsync(encryptedRequest, SdkConfig.DefaultCommandTimeout);
            });

            // Control commands go to the device without any reply back to the hub.
            _hubConnection.On<ControlCommand>(nameof(SendControlRemoteCommand), (controlRequest) =>
            {
                SendCommand(controlRequest);
            });
        }

        /// <summary>
        /// Every value comes from the wrapped Device, including AccessLevel, which in turn sets
        /// IsAuthorized.
        /// </summary>
        void SetProperties()
        {
            SerialNo = Device.SerialNo;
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
        /// <summary>
        /// The channel forms part of Id, and the CommandSender is bound to this channel and to the
        /// device's ECC curve. Subscribing here means controller events reach this proxy only after
        /// Initialize.
        /// </summary>
        public void Initialize(byte channel)
        {
            ChannelNo = channel;
            Id = BleUtils.ConnectionIdToChannelId(_connectionController.Id, channel);
            _commandSender = new CommandSender(_connectionController, ChannelNo, Device.EccCurve, _log.Log);

            SubscribeToQueueAndConnectionEvents();
        }
        public async Task Start()
        {
            // Removing the handler before adding it keeps a single Closed handler when Start is
            // called more than once.
            _hubConnection.Closed -= HubConnection_Closed;
            _hubConnection.Closed += HubConnection_Closed;
            await _hubConnection.StartAsync().ConfigureAwait(false);
        }
        /// <summary>
        /// The finally block unsubscribes, disposes the sender and detaches Closed even if
        /// StopAsync throws; that exception still reaches the caller.
        /// </summary>
        public async Task Shutdown(bool cleanEncryption)
        {
            try
            {
                await _hubConnection.StopAsync().ConfigureAwait(false);
            }
            finally
            {
                UnsubscribeFromQueueAndConnectionEvents();
                _commandSender.Dispose();
                _hubConnection.Closed -= HubConnection_Closed;
            }
        }

        /// <summary>
        /// Relays one remote command and reports the outcome to the hub. The steps are: check the
        /// connection, relay the command, post the encrypted response, then check the hub's code.
        /// Any failure is logged and never rethrown.
        /// </summary>
        private async Task SendCommandAndWaitResponseAsync(RemoteCommand command, int timeout)
        {
            HesResponse hesResponse = null;
            try
            {
                if (!IsConnected)
                    throw new ValvavanException(ValvavanErrorCode.BleConnectionNotConnected);

                // Forwards the host's encrypted request over the device channel and waits up to
                // the given timeout for the device's encrypted reply.
                RemoteCommandResponse responseEncrypted = await _commandSender.RelayCommandAndWaitResponse(command, timeout);

                // The response and the message share one hub method. On success the message
                // argument is null; SendErrorMessageReply instead sends a null response together
                // with a message.
                hesResponse = await DotNETUtils.HubTimeoutAfter<HesResponse>(_hubConnection.InvokeAsync<HesResponse>(
                    nameof(RemoteCommandResponse), responseEncrypted, null), SdkConfig.HesRequestTimeout).ConfigureAwait(false);

                if (hesResponse.Code != ValvavanErrorCode.Ok)
                    throw new ValvavanException(hesResponse.Code);
            }
            catch (Exception ex)
            {
                _log.WriteLine(ex.Message, Logging.LogErrorSeverity.Information);
                // The relay failed before the HES had its answer (e.g. the vault is not connected): tell the HES
                if (hesResponse == null)
                    await SendErrorMessageReply(nameof(RemoteCommandResponse), ex.Message);
            }


            // When the hub itself answered with a non-Ok code, the exception thrown above was only
            // logged. The hub's own message is returned to it here. For example, a reply whose
            // code is not Ok and whose message is "denied" leads to one error reply that carries
            // "denied".
            if (hesResponse != null)
            {
                if (hesResponse.Code != ValvavanErrorCode.Ok)
                {
                    await SendErrorMessageReply(nameof(RemoteCommandResponse), hesResponse.Message);
                }
            }
        }

        /// <summary>
        /// No reply is sent to the hub. A disconnected device or a send failure is only logged.
        /// </summary>
        private async Task SendCommand(ControlCommand command)
        {
            try
            {
                if (!IsConnected)
                    throw new ValvavanException(ValvavanErrorCode.BleConnectionNotConnected);

                await _commandSender.SendCommand(command);
            }
            catch (Exception ex)
            {
                _log.WriteLine(ex.Message, Logging.LogErrorSeverity.Information);
                // no error handling because command is sent using BLE connection
            }
        }

        /// <summary>
        /// Reports a failure to the hub with a null response and a message, under the same hub
        /// timeout. Its own failures, including a non-Ok answer, are caught and logged, so it never
        /// throws to its callers.
        /// </summary>
        private async Task SendErrorMessageReply(string methodName, string message)
        {
            try
            {
                HesResponse hesResponse = await DotNETUtils.HubTimeoutAfter(
                    _hubConnection.InvokeAsync<HesResponse>(methodName, (RemoteCommandResponse)null, message),
                    SdkConfig.HesRequestTimeout).ConfigureAwait(false);

                if (hesResponse.Code != ValvavanErrorCode.Ok)
                    throw new ValvavanException(hesResponse.Code);
            }
            catch (Exception ex)
            {
                _log.WriteLine(ex.Message, Logging.LogErrorSeverity.Information);
            }
        }


        #region Internal Stuff

        /// <summary>
        /// Keep this list in step with UnsubscribeFromQueueAndConnectionEvents; a handler added to
        /// one list but not the other stays attached after Shutdown or ends up detached twice.
        /// </summary>
        void SubscribeToQueueAndConnectionEvents()
        {
            _connectionController.ConnectionStateChanged += Connection_ConnectionStateChanged;
            _connectionController.DeviceStateChanged += Connection_DeviceStateChanged;
            _connectionController.OperationCancelled += Connection_OperationCancelled;
            _connectionController.WipeFinished += Connection_DeviceWipeFinished;
            _connectionController.FingerprintStateChanged += Connection_FingerprintStateChanged;
        }

        void UnsubscribeFromQueueAndConnectionEvents()
        {
            _connectionController.ConnectionStateChanged -= Connection_ConnectionStateChanged;
            _connectionController.DeviceStateChanged -= Connection_DeviceStateChanged;
            _connectionController.OperationCancelled -= Connection_OperationCancelled;
            _connectionController.WipeFinished -= Connection_DeviceWipeFinished;
            _connectionController.FingerprintStateChanged -= Connection_FingerprintStateChanged;
        }

        /// <summary>
        /// Converts the error code to its enum name and enters the error state with that name as
        /// the message.
        /// </summary>
        private void CommandQueue_TransmitErrorOccured(object sender, ValvavanErrorCode e)
        {
            SetErrorState(e.ToString());
        }

        /// <summary>
        /// The exception argument is ignored. A completed task is returned because the hub's Closed
        /// event expects an asynchronous handler.
        /// </summary>
        Task HubConnection_Closed(Exception arg)
        {
            HubConnectionClosed?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The flag is set before the message, and DeviceInstanceInvalidated fires last, so its
        /// handlers see both values already updated.
        /// </summary>
        void SetErrorState(string errorMessage)
        {
            IsErrorState = true;
            ErrorMessage = errorMessage;
            DeviceInstanceInvalidated.SafeInvoke(this, new DeviceInstanceInvalidatedEventArgs(), _log);
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// ConnectionStateChanged is raised first, then Connected or Disconnected, and
        /// PropertyChanged for IsConnected comes last.
        /// </summary>
        private void Connection_ConnectionStateChanged(object sender, EventArgs e)
        {
            ConnectionStateChanged.SafeInvoke(this, EventArgs.Empty, _log);
            if (IsConnected)
            {
                Connected.SafeInvoke(this, EventArgs.Empty, _log);
            }
            else
            {
                Disconnected.SafeInvoke(this, EventArgs.Empty, _log);
                // On disconnect, values reported by the device are reset to zero or null, because
                // they are refreshed only by later state reports.
                Proximity = 0;
                Battery = 0;
                IsInitialized = false;
                AccessLevel = null; // clears IsAuthorized too, so that it is computed again after a reconnect
            }
            PropertyChanged.SafeInvoke(this, nameof(IsConnected), _log);
        }

        private void Connection_DeviceStateChanged(object sender, byte[] data)
        {
            // Parses the raw report for this channel into the shared _deviceState object,
            // overwriting the previous values.
            Command.StateReply.GetDeviceState(_deviceState, data, ChannelNo);

            // A button event is raised only when the report carries a press.
            if (_deviceState.Button != ButtonPressCode.None)
                ButtonPressed.SafeInvoke(this, _deviceState.Button, _log);

            // The raw RSSI is converted to a proximity value. Each assignment below raises its own
            // events only when its value changed.
            Proximity = BleUtils.RssiToProximity(_deviceState.Rssi);
            Battery = _deviceState.Battery;
            AccessLevel = _deviceState.AccessLevel;

            PinAttemptsRemain = _deviceState.PinAttemptsRemain;

            StorageUpdateCounter = _deviceState.StorageUpdateCounter;

            OtherConnections = _deviceState.OtherConnections;

            // Raised last, so handlers see every property above already updated from this report.
            DeviceStateChanged.SafeInvoke(this, new DeviceStateEventArgs(_deviceState), _log);
        }

        private void Connection_OperationCancelled(object sender, EventArgs e)
        {
            OperationCancelled.SafeInvoke(this, EventArgs.Empty, _log);
        }

        private void Connection_DeviceWipeFinished(object sender, FwWipeStatus status)
        {
            WipeFinished.SafeInvoke(this, new WipeFinishedEventtArgs(status), _log);
        }

        /// <summary>
        /// Parses the raw report and copies its status, id, match score and data into a
        /// FingerprintState for the event.
        /// </summary>
        private void Connection_FingerprintStateChanged(object sender, byte[] data)
        {
            var report = new Command.Fingerprint.FinterprintStateReply(data);
            var state = new FingerprintState
            {
                Status = report.Status,
                Id = report.Id,
                MatchScore = report.MatchScore,
                Data = report.Data
            };
            FingerprintStateChanged.SafeInvoke(this, new FingerprintStateEventArgs(state), _log);
        }
        #endregion

        /// <summary>
        /// Returns default when the name is absent. A stored value of a different type makes the
        /// cast throw InvalidCastException, and a null name makes the dictionary lookup throw
        /// ArgumentNullException.
        /// </summary>
        public T GetUserProperty<T>(string property)
        {
            if (_userProperties.TryGetValue(property, out var value))
                return (T)value;
            else
                return default;
        }

        public void SetUserProperty<T>(string property, T value)
        {
            // Always stores the new value, whether the name is new or existing.
            _userProperties.AddOrUpdate(property, value, (k, v) => value);
            // Unlike the built-in properties, PropertyChanged is raised with the caller's property
            // name on every call, even when the value is unchanged.
            PropertyChanged.SafeInvoke(this, property, _log);
        }
    }
}
