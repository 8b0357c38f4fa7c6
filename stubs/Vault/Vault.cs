/*
 * Stands in for the hardware vault (the maker's key, here on a USB-type connection) together with the host-side
 * connection controller the SDK talks to it through (IConnectionController). It works as the device does: packets
 * that the SDK sends are put together into messages per channel, each message goes to the handler that its command
 * code names (a dispatch table built from the [VaultCommand] methods of every partial file), and the reply travels
 * back as packets; special packets the vault sends (state 0x16, fingerprint 0x1B, wipe 0x18, cancel 0x12) go to their
 * events, data packets to PacketReceived. All device work runs on one worker, in order, as on the device's CPU.
 *
 * Framing is the one stubs/native/libValvavanService.c uses (no cipher):
 *   message: | id, 2 bytes big-endian | data length, 2 bytes little-endian | data |
 *   packet (PacketSize bytes): [0] payload bytes, [1] channel << 5 | F (first) 0x10 | L (last) 0x08 | N >> 8,
 *   [2] N & 0xFF, [3..] payload.
 *   control packet from the host: [0, FwControlCommand, channel << 5, ...].
 *
 * Partial files: Vault.Storage.cs (storage tables, OTP), Vault.Maintenance.cs (ping, log, random data, time, logout,
 * garbage collection), Vault.Pin.cs, Vault.MasterKey.cs (link, access profile, passphrase, code lock, wipe),
 * Vault.Button.cs, Vault.License.cs, Vault.Fingerprint.cs (sensor) and Vault.Boot.cs (bootloader).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Valvavan.SDK.Communication;
using Valvavan.SDK.Communication.Connection;
using Valvavan.SDK.Communication.Device.Exchange;
using Valvavan.SDK.Communication.Interfaces;
using Valvavan.SDK.Communication.Utils;

namespace Valvavan.Stubs.Vault
{
    public sealed partial class Vault : IConnectionController, IDisposable
    {
        /// <summary>Packet size of the USB-type connection (PacketSize.GetSizeFor(Usb)).</summary>
        public const int PacketSize = 64;
        const int PacketHeaderSize = 3;
        const int DocumentHeaderSize = 4;
        const int ChannelCount = 8;
        const int NonceSize = 32;

        static int _instanceCount;

        static readonly (VaultCommandAttribute Attribute, MethodInfo Method)[] _commandMethods = typeof(Vault)
            .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Select(m => (Attribute: m.GetCustomAttribute<VaultCommandAttribute>(), Method: m))
            .Where(m => m.Attribute != null)
            .ToArray();

        static readonly (VaultControlAttribute Attribute, MethodInfo Method)[] _controlMethods = typeof(Vault)
            .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Select(m => (Attribute: m.GetCustomAttribute<VaultControlAttribute>(), Method: m))
            .Where(m => m.Attribute != null)
            .ToArray();

        readonly Dictionary<int, (VaultCommandAttribute Attribute, Func<VaultRequest, VaultReply> Handler)> _commands =
            new Dictionary<int, (VaultCommandAttribute, Func<VaultRequest, VaultReply>)>();
        readonly Dictionary<FwControlCommand, Action<byte[]>> _controls = new Dictionary<FwControlCommand, Action<byte[]>>();
        readonly Channel<Action> _inbox = Channel.CreateUnbounded<Action>(new UnboundedChannelOptions { SingleReader = true });
        readonly ChannelState[] _channels = Enumerable.Range(0, ChannelCount).Select(_ => new ChannelState()).ToArray();
        readonly VaultConnection _connection;

        // Power and link to the host
        bool _powered = true;
        bool _hostConnected = true;
        volatile ConnectionState _state = ConnectionState.Connected;

        // Access state (AccessLevel bits and the lock and PIN bytes of device info and state packets)
        byte[] _masterKey;
        bool _masterKeyRequired;
        byte[] _pin;
        bool _pinRequired;
        bool _newPinRequired;
        bool _buttonRequired;
        bool _lockedByPin;
        bool _lockedByCode;
        bool _canUnlock;
        byte _pinAttemptsRemain;
        byte _unlockAttemptsRemain;
        byte _minPinLength;
        bool _bootMode;

        // Conditions around the device
        sbyte _battery;
        sbyte _rssi;
        sbyte _otherConnections;
        TimeSpan _clockOffset;

        public Vault(VaultOptions options = null)
        {
            Options = options ?? new VaultOptions();
            Id = $"usb#{Options.SerialNo}#{Interlocked.Increment(ref _instanceCount)}";
            _connection = new VaultConnection(Id);
            Mac = string.Join(":", RandomNumberGenerator.GetBytes(6).Select((b, i) => (i == 0 ? (b | 0x02) & 0xFE : b).ToString("X2")));

            _masterKey = Options.MasterKey;
            _pin = Options.Pin;
            _minPinLength = Options.MinPinLength;
            _pinAttemptsRemain = Options.PinAttempts;
            _battery = Options.Battery;
            _rssi = Options.Rssi;

            foreach (var (attribute, method) in _commandMethods)
                _commands.Add(attribute.Code, (attribute, method.CreateDelegate<Func<VaultRequest, VaultReply>>(this)));
            foreach (var (attribute, method) in _controlMethods)
                _controls.Add(attribute.Code, method.CreateDelegate<Action<byte[]>>(this));

            Log(VaultLogEvent.PowerOn);
            _ = Task.Run(RunWorker);
        }

        public VaultOptions Options { get; }

        /// <summary>The vault's clock (UTC), as SetDateTime left it.</summary>
        public DateTime Clock => DateTime.UtcNow + _clockOffset;

        uint UnixNow => (uint)(Clock - DateTime.UnixEpoch).TotalSeconds;

        public bool IsChannelVerified(byte channel) => _channels[channel].Verified;

        #region IConnectionController

        public string Id { get; }
        public string Name => $"Vault {Options.SerialNo}";
        public ConnectionState State => _state;
        public string Mac { get; }
        public IConnection Connection => _connection;
        public int ExchangePacketSize => PacketSize;
        public SemaphoreQueue SendingQueue { get; } = new SemaphoreQueue(1, 1);

        public event EventHandler OperationCancelled;
        public event EventHandler<byte[]> DeviceStateChanged;
        public event EventHandler<FwWipeStatus> WipeFinished;
        public event EventHandler ConnectionStateChanged;
        public event EventHandler<byte[]> FingerprintStateChanged;
        public event EventHandler<byte[]> PacketReceived;

        public Task SendPacketAsync(byte[] packet)
        {
            if (_state != ConnectionState.Connected)
                throw new ValvavanException(ValvavanErrorCode.DeviceDisconnected);

            var copy = (byte[])packet.Clone();
            _inbox.Writer.TryWrite(() => Receive(copy));
            return Task.CompletedTask;
        }

        public Task SendControlCommandAsync(ControlCommand command)
        {
            if (_state != ConnectionState.Connected)
                throw new ValvavanException(ValvavanErrorCode.DeviceDisconnected);

            var copy = (byte[])command.Data.Clone();
            return Post(() =>
            {
                if (copy.Length >= 2 && _controls.TryGetValue((FwControlCommand)copy[1], out var handler))
                    handler(copy);
            });
        }

        public bool IsBoot() => _bootMode;

        #endregion

        #region The user's side

        /// <summary>Presses the vault's button: clears a button requirement and reports the press in a state packet.</summary>
        public Task PressButton(ButtonPressCode code = ButtonPressCode.Single) => Post(() =>
        {
            _buttonRequired = false;
            OnButtonPressed(code);
            SendState(code);
        });

        /// <summary>Touches the fingerprint sensor with a finger (any number naming one finger).</summary>
        public Task TouchSensor(int finger) => Post(() => OnSensorTouched(finger));

        /// <summary>Battery, signal strength at the host and other hosts connected; reported in a state packet.</summary>
        public Task ChangeConditions(sbyte? battery = null, sbyte? rssi = null, sbyte? otherConnections = null) => Post(() =>
        {
            _battery = battery ?? _battery;
            _rssi = rssi ?? _rssi;
            _otherConnections = otherConnections ?? _otherConnections;
            SendState();
        });

        /// <summary>Switches the vault off: the host loses it and every session (channels, entered PIN) is gone.</summary>
        public Task PowerOff() => Post(() =>
        {
            if (!_powered)
                return;
            _powered = false;
            EndSessions();
            _pinRequired = _pin != null;
            _buttonRequired = false;
            OnPowerOff();
            UpdateConnectionState();
        });

        public Task PowerOn() => Post(() =>
        {
            if (_powered)
                return;
            _powered = true;
            Log(VaultLogEvent.PowerOn);
            UpdateConnectionState();
        });

        partial void OnButtonPressed(ButtonPressCode code);

        partial void OnSensorTouched(int finger);

        partial void OnPowerOff();

        #endregion

        #region Host link (VaultConnectionManager)

        internal void Attach(byte providerId)
        {
            _connection.ConnectionId = new ConnectionId(Id, providerId) { DeviceName = Name };
        }

        internal Task SetHostConnection(bool connected) => Post(() =>
        {
            if (_hostConnected == connected)
                return;
            _hostConnected = connected;
            if (!connected)
                EndSessions();
            Log(connected ? VaultLogEvent.HostConnected : VaultLogEvent.HostDisconnected);
            UpdateConnectionState();
        });

        void UpdateConnectionState()
        {
            var state = _powered && _hostConnected ? ConnectionState.Connected : ConnectionState.NotConnected;
            if (_state == state)
                return;
            _state = state;
            ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
        }

        void EndSessions()
        {
            foreach (var channel in _channels)
                channel.Reset();
        }

        #endregion

        #region Worker, packets and dispatch

        /// <summary>Runs the action on the vault's worker; the task completes when it has run.</summary>
        Task Post(Action action)
        {
            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _inbox.Writer.TryWrite(() =>
            {
                try
                {
                    action();
                    done.TrySetResult();
                }
                catch (Exception ex)
                {
                    done.TrySetException(ex);
                }
            });
            return done.Task;
        }

        async Task RunWorker()
        {
            await foreach (var work in _inbox.Reader.ReadAllAsync())
            {
                try
                {
                    work();
                }
                catch (Exception ex)
                {
                    // A fault in one message must not stop the device; the host sees it as a missing answer
                    Console.Error.WriteLine($"Vault {Options.SerialNo}: {ex}");
                }
            }
        }

        void Receive(byte[] packet)
        {
            if (_bootMode)
            {
                ReceiveBoot(packet);
                return;
            }
            if (_state != ConnectionState.Connected || packet.Length < PacketHeaderSize)
                return;

            int header = packet[1];
            int channelNo = header >> 5;
            if (channelNo == 0)
                return;

            var channel = _channels[channelNo];
            int count = packet[0];
            int seq = (header & 7) << 8 | packet[2];

            if ((header & 0x10) != 0)
                channel.Start();

            if (channel.Error == 0)
            {
                if (!channel.Receiving || seq != channel.Seq)
                    channel.Error = (int)ValvavanErrorCode.ERR_SC_INVALID_STATE;
                else if (count > packet.Length - PacketHeaderSize)
                    channel.Error = (int)ValvavanErrorCode.ERR_SC_INVALID_LENGTH;
                else if (channel.Buffer.Length + count > Options.MaxMessageSize)
                    channel.Error = (int)ValvavanErrorCode.ERR_MESSAGE_TOO_LONG;
                else
                    channel.Buffer.Write(packet, PacketHeaderSize, count);
            }
            channel.Seq++;

            if ((header & 0x08) == 0)
                return;

            // Last packet: answer the whole message once
            var message = channel.Buffer.ToArray();
            int error = channel.Error;
            channel.Receiving = false;
            channel.Error = 0;

            if (error == 0 && message.Length < DocumentHeaderSize)
                error = (int)ValvavanErrorCode.ERR_SC_INVALID_LENGTH;
            int length = error == 0 ? message[2] | message[3] << 8 : 0;
            if (error == 0 && DocumentHeaderSize + length > message.Length)
                error = (int)ValvavanErrorCode.ERR_SC_INVALID_LENGTH;

            var reply = error != 0
                ? new VaultReply(error)
                : Dispatch(new VaultRequest((byte)channelNo, message[0] << 8 | message[1], message.AsSpan(DocumentHeaderSize, length).ToArray()));

            if (DocumentHeaderSize + reply.Data.Length > Options.MaxMessageSize)
                reply = new VaultReply((int)ValvavanErrorCode.ERR_MESSAGE_TOO_LONG);

            Send((byte)channelNo, reply);
        }

        VaultReply Dispatch(VaultRequest request)
        {
            try
            {
                if (!_commands.TryGetValue(request.Code, out var command)
                    && !(_commands.TryGetValue(request.Code & 0xFF00, out command) && command.Attribute.PerTable))
                    throw new ValvavanException(ValvavanErrorCode.ERR_UNKNOWN_MESSAGE);

                if (!command.Attribute.Unencrypted && !_channels[request.Channel].Verified)
                    throw new ValvavanException(ValvavanErrorCode.ERR_ENCRYPTION_REQ);

                if (command.Attribute.NeedsAccess)
                    RequireAccess();

                return command.Handler(request);
            }
            catch (ValvavanException ex)
            {
                return new VaultReply((int)ex.ErrorCode);
            }
            catch (Exception ex) when (ex is IndexOutOfRangeException || ex is ArgumentException)
            {
                // Data shorter or longer than the command's layout
                return new VaultReply((int)ValvavanErrorCode.ERR_INVALID_PARAMETER);
            }
        }

        void Send(byte channel, VaultReply reply)
        {
            var data = reply.Data;
            var message = new byte[DocumentHeaderSize + data.Length];
            message[0] = (byte)(reply.Code >> 8);
            message[1] = (byte)reply.Code;
            message[2] = (byte)data.Length;
            message[3] = (byte)(data.Length >> 8);
            data.CopyTo(message, DocumentHeaderSize);

            for (int pos = 0, seq = 0; pos < message.Length; seq++)
            {
                int count = Math.Min(PacketSize - PacketHeaderSize, message.Length - pos);
                bool last = pos + count == message.Length;
                var packet = new byte[PacketSize];
                packet[0] = (byte)count;
                packet[1] = (byte)(channel << 5 | (seq == 0 ? 0x10 : 0) | (last ? 0x08 : 0) | (seq >> 8 & 7));
                packet[2] = (byte)seq;
                Array.Copy(message, pos, packet, PacketHeaderSize, count);
                pos += count;
                Emit(packet);
            }
        }

        /// <summary>Sends a special packet [0, code, body...] (body[0] is the header byte with the channel, if any).</summary>
        void SendSpecial(FwControlCommand code, params byte[] body)
        {
            var packet = new byte[PacketSize];
            packet[1] = (byte)code;
            body.CopyTo(packet, 2);
            Emit(packet);
        }

        /// <summary>What the host's connection does with an incoming packet: special packets to their events, the rest to PacketReceived.</summary>
        void Emit(byte[] packet)
        {
            if (_state != ConnectionState.Connected)
                return;

            switch ((FwControlCommand)packet[1])
            {
                case FwControlCommand.STATUS:
                    DeviceStateChanged?.Invoke(this, packet);
                    break;
                case FwControlCommand.FINGERPRINT:
                    FingerprintStateChanged?.Invoke(this, packet);
                    break;
                case FwControlCommand.WIPE:
                    WipeFinished?.Invoke(this, (FwWipeStatus)packet[3]);
                    break;
                case FwControlCommand.CANCEL:
                    OperationCancelled?.Invoke(this, EventArgs.Empty);
                    break;
                default:
                    PacketReceived?.Invoke(this, packet);
                    break;
            }
        }

        #endregion

        #region Access

        bool IsLocked => _lockedByPin || _lockedByCode;

        /// <summary>AccessLevel byte: link 0x01, new PIN 0x02, master key 0x04, PIN 0x08 (also while a new PIN is required), button 0x10, locked 0x80.</summary>
        byte AccessByte => (byte)((_masterKey == null ? 0x01 : 0) | (_newPinRequired ? 0x02 : 0) | (_masterKeyRequired ? 0x04 : 0)
            | (_pinRequired || _newPinRequired ? 0x08 : 0) | (_buttonRequired ? 0x10 : 0) | (IsLocked ? 0x80 : 0));

        /// <summary>Locked by code 0x40, can unlock 0x20, locked by PIN 0x10, unlock attempts in the low nibble.</summary>
        byte LockByte => (byte)((_lockedByCode ? 0x40 : 0) | (_canUnlock ? 0x20 : 0) | (_lockedByPin ? 0x10 : 0) | (_unlockAttemptsRemain & 0x0F));

        /// <summary>Minimum PIN length in the high nibble, PIN attempts left in the low one.</summary>
        byte PinByte => (byte)(_minPinLength << 4 | (_pinAttemptsRemain & 0x0F));

        void RequireAccess()
        {
            if (_lockedByCode)
                throw new ValvavanException(ValvavanErrorCode.ERR_DEVICE_LOCKED_BY_CODE);
            if (_lockedByPin)
                throw new ValvavanException(ValvavanErrorCode.ERR_DEVICE_LOCKED_BY_PIN);
            if (_masterKey == null || _masterKeyRequired)
                throw new ValvavanException(ValvavanErrorCode.ERR_UNAUTHORIZED);
            if (_newPinRequired)
                throw new ValvavanException(ValvavanErrorCode.ERR_PIN_NOT_SET);
            if (_pinRequired)
                throw new ValvavanException(ValvavanErrorCode.ERR_PIN_REQ);
            if (_buttonRequired)
                throw new ValvavanException(ValvavanErrorCode.ERR_BUTTON_REQ);
        }

        /// <summary>
        /// State packet 0x16: [0, 0x16, battery, rssi, access, lock, pin, storage counter, other connections, button].
        /// </summary>
        void SendState(ButtonPressCode button = ButtonPressCode.None)
        {
            SendSpecial(FwControlCommand.STATUS, (byte)_battery, (byte)_rssi, AccessByte, LockByte, PinByte,
                _storageUpdateCounter, (byte)_otherConnections, (byte)button);
        }

        #endregion

        #region Channel: verify, device info, reset

        [VaultCommand(FwCommand.VERIFY, Unencrypted = true)]
        VaultReply Verify(VaultRequest request)
        {
            // [curve][host nonce]: a key on another curve cannot agree on a secret with the vault's key
            if (request.Data.Length != 1 + NonceSize)
                throw new ValvavanException(ValvavanErrorCode.ERR_INVALID_PARAMETER);
            if (request.Data[0] != (byte)Options.Curve)
                throw new ValvavanException(ValvavanErrorCode.ERR_SC_INVALID_PUBKEY);

            _channels[request.Channel].Verified = true;
            Log(VaultLogEvent.ChannelVerified, request.Channel);
            return new VaultReply(FwCommand.VERIFYREPLY, request.Slice(1, NonceSize));
        }

        [VaultCommand(FwCommand.GETINFO, Unencrypted = true)]
        VaultReply GetInfo(VaultRequest request)
        {
            var info = new byte[64];
            BitConverter.GetBytes((ushort)(0x3000 + (int)Options.Curve)).CopyTo(info, 0);
            BitConverter.GetBytes((ushort)info.Length).CopyTo(info, 2);
            info[4] = Options.ModelCode;
            info[5] = (byte)Options.FirmwareVersion.Major;
            info[6] = (byte)Options.FirmwareVersion.Minor;
            info[7] = (byte)Options.FirmwareVersion.Build;
            info[8] = Options.ModelCode;
            info[9] = (byte)Options.BootloaderVersion.Major;
            info[10] = (byte)Options.BootloaderVersion.Minor;
            info[11] = (byte)Options.BootloaderVersion.Build;
            System.Text.Encoding.UTF8.GetBytes(Options.SerialNo).AsSpan(0, Math.Min(20, Options.SerialNo.Length)).CopyTo(info.AsSpan(16));
            BitConverter.GetBytes(Options.StorageTotalSize).CopyTo(info, 36);
            BitConverter.GetBytes(StorageFreeSize).CopyTo(info, 40);
            info[44] = AccessByte;
            info[45] = LockByte;
            info[46] = PinByte;
            info[47] = (byte)_battery;
            BitConverter.GetBytes(UnixNow).CopyTo(info, 48);
            BitConverter.GetBytes(Options.MaxMessageSize).CopyTo(info, 52);
            info[54] = 0; // no licence: the vault accepts none
            BitConverter.GetBytes(_storageTimestamp).CopyTo(info, 60);
            return new VaultReply(FwCommand.INFO, info);
        }

        [VaultControl(FwControlCommand.RESET)]
        void ResetChannel(byte[] packet)
        {
            int channelNo = packet.Length > 2 ? packet[2] >> 5 : 0;
            if (channelNo == 0)
                return;
            _channels[channelNo].Reset();
            Log(VaultLogEvent.ChannelReset, (byte)channelNo);
        }

        #endregion

        public void Dispose()
        {
            _inbox.Writer.TryComplete();
        }

        sealed class ChannelState
        {
            public bool Verified;
            public bool Receiving;
            public int Seq;
            public int Error;
            public readonly MemoryStream Buffer = new MemoryStream();

            public void Start()
            {
                Receiving = true;
                Seq = 0;
                Error = 0;
                Buffer.SetLength(0);
            }

            public void Reset()
            {
                Verified = false;
                Receiving = false;
                Error = 0;
                Buffer.SetLength(0);
            }
        }

        sealed class VaultConnection : IConnection
        {
            public VaultConnection(string id)
            {
                ConnectionId = new ConnectionId(id, 0);
            }

            public ConnectionId ConnectionId { get; set; }

            public DeviceConnectionType ConnectionType => DeviceConnectionType.Usb;
        }
    }
}
