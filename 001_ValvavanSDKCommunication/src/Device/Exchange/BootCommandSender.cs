/*
 * Sends commands to a device whose connection is in boot mode, either fire-and-forget or as one
 * request whose task completes with the next packet received. For a waited request it subscribes
 * to the controller's packet and state events, stores the TaskCompletionSource in
 * _currentRequestTcs, sends, and then races the task against a timeout. The first of a packet, a
 * non-Connected state, a send failure or the timeout completes the task and unsubscribes. Only one
 * pending request is tracked, and starting another replaces the stored one.
 */
using System;
using System.Threading.Tasks;
using Valvavan.SDK.Communication.Command;
using Valvavan.SDK.Communication.Interfaces;
using Valvavan.SDK.Communication.Logging;
using Valvavan.SDK.Communication.Utils;

namespace Valvavan.SDK.Communication.Device.Exchange
{
    /// <summary>
    /// Sends packet to the device via the deviceConnection and returns the device response.
    /// Boot commands.
    /// </summary>
    internal sealed class BootCommandSender
    {
        readonly Logger _log;
        readonly IConnectionController _connectionController;
        /// <summary>
        /// Pending request, or null when idle. It is cleared before completion, so a later packet
        /// or state change finds nothing pending.
        /// </summary>
        TaskCompletionSource<byte[]> _currentRequestTcs = null;

        public BootCommandSender(IConnectionController deviceConnection, ILog log)
        {
            _log = new Logger("BootCommandSender", log);
            _connectionController = deviceConnection ?? throw new ArgumentNullException(nameof(deviceConnection));
        }

        void ConnectionController_ConnectionStateChanged(object sender, EventArgs e)
        {
            // Any state other than Connected fails the pending request with DeviceDisconnected.
            if (_connectionController.State != ConnectionState.Connected)  // disconnected or error
                HandleError(ValvavanErrorCode.DeviceDisconnected);
        }

        void ConnectionController_PacketReceived(object sender, byte[] e)
        {
            // A failure while handling a packet fails the pending request: a ValvavanException
            // keeps its code, and anything else becomes BlePacketParseError.
            try
            {
                HandleResponse(e);
            }
            catch (ValvavanException ex)
            {
                _log.WriteLine($"OnLastPacketReceived exception: {ex.Message}", LogErrorSeverity.Error);
                HandleError(ex.ErrorCode);
            }
            catch (Exception ex)
            {
                _log.WriteLine($"OnLastPacketReceived exception: {ex.Message}", LogErrorSeverity.Error);
                HandleError(ValvavanErrorCode.BlePacketParseError);
            }
        }

        public Task SendRequestAsync(CommandBase command)
        {
            // No subscription and no response wait; the returned task covers only the send.
            if (!_connectionController.IsBoot())
                throw new ValvavanException(ValvavanErrorCode.UnknownError);

            return _connectionController.SendPacketAsync(command.Data);
        }

        public Task<byte[]> SendRequestAndWaitResponseAsync(CommandBase command, int timeout)
        {
            // This check throws synchronously instead of faulting the returned task. SendRequest
            // is async void, so the task comes back at once.
            if (!_connectionController.IsBoot())
                throw new ValvavanException(ValvavanErrorCode.UnknownError);

            var tcs = new TaskCompletionSource<byte[]>();
            SendRequest(new ControlCommand(command.Data), tcs, timeout);

            return tcs.Task;
        }

        async void SendRequest(ControlCommand request, TaskCompletionSource<byte[]> tcs, int timeout)
        {
            // Subscribe to events
            _connectionController.ConnectionStateChanged += ConnectionController_ConnectionStateChanged;
            _connectionController.PacketReceived += ConnectionController_PacketReceived;

            try
            {
                // Stored before sending, so a reply that arrives during SendPacketAsync completes
                // this request.
                _currentRequestTcs = tcs;
                await _connectionController.SendPacketAsync(request.Data);
            }
            catch (Exception ex)
            {
                _log.WriteLine(ex, LogErrorSeverity.Error);
                // A send failure faults the task at once; the await below then throws and lands in
                // the last catch.
                HandleError(ValvavanErrorCode.BleSendError);
            }

            try
            {
                await tcs.Task.TimeoutAfter(timeout);
            }
            catch (TimeoutException)
            {
                // HandleError unsubscribes and faults the task with BleResponseTimeout.
                HandleError(ValvavanErrorCode.BleResponseTimeout);
            }
            catch (Exception) // Unsubscribe on other exceptions
            {
                // Reached when HandleError has already faulted the task, so the unsubscription
                // repeats its own.
                _connectionController.ConnectionStateChanged -= ConnectionController_ConnectionStateChanged;
                _connectionController.PacketReceived -= ConnectionController_PacketReceived;
            }
        }

        void HandleResponse(byte[] buffer)
        {
            // Any packet that arrives while a request is pending is taken as its response, with no
            // matching against the command; packets with nothing pending are dropped.
            if (_currentRequestTcs != null)
            {
                // Unsubscribe from events
                _connectionController.ConnectionStateChanged -= ConnectionController_ConnectionStateChanged;
                _connectionController.PacketReceived -= ConnectionController_PacketReceived;

                // The request is copied and the field cleared before completion, so continuations
                // that run inline see no pending request.
                var tcs = _currentRequestTcs;
                _currentRequestTcs = null;
                tcs.TrySetResult(buffer);
            }
        }

        void HandleError(ValvavanErrorCode errorCode)
        {
            // Mirrors HandleResponse, but faults the task with a ValvavanException carrying
            // errorCode.
            if (_currentRequestTcs != null)
            {
                // Unsubscribe from events
                _connectionController.ConnectionStateChanged -= ConnectionController_ConnectionStateChanged;
                _connectionController.PacketReceived -= ConnectionController_PacketReceived;

                var tcs = _currentRequestTcs;
                _currentRequestTcs = null;
                tcs.TrySetException(new ValvavanException(errorCode));
            }
        }
    }
}
