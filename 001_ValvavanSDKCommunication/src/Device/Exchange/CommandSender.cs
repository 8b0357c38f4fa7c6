/*
 * Runs the encrypted request and response exchange with a device on one channel of an
 * IConnectionController, through a native Cryptolib2 context kept per controller by
 * EncryptionContext. Each public operation takes the controller's SendingQueue and has Cryptolib2
 * build a command, authorization or relay request. It then calls ProcessData(null) to push
 * outgoing packets. Incoming packets arrive through PacketReceived and pass through the same
 * ProcessData, which either sends the next packet or completes _commandTcs with the reply. Because
 * _commandTcs is a single hand-off between the waiting method and the event handler, only one
 * exchange can be in flight; every path that sets it waits on the queue first.
 */
using Valvavan.SDK.Communication.Interfaces;
using Valvavan.SDK.Communication.Logging;
using Valvavan.SDK.Communication.Remote;
using Valvavan.SDK.Communication.Tasks;
using Valvavan.SDK.Communication.Security;
using Valvavan.SDK.Communication.Utils;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Valvavan.SDK.Communication.BLE;
using Valvavan.SDK.Communication.Command;
using Valvavan.SDK.Communication.Security.Cryptolib_2;
using System.Diagnostics;

// ReSharper disable CognitiveComplexity

namespace Valvavan.SDK.Communication.Device.Exchange
{
    internal sealed class CommandSender : IDisposable
    {
        readonly Logger _log;
        readonly IConnectionController _connectionController;
        readonly byte _channelNo;
        byte _eccCurve;

        static readonly Dictionary<string, IntPtr> _encryptionContextsMap = new Dictionary<string, IntPtr>();

        /// <summary>
        /// Native handle for the per-controller crypto context; it is read in the constructor and
        /// replaced by GetOrCreateContext in Authorize.
        /// </summary>
        IntPtr _context = IntPtr.Zero;

        /// <summary>
        /// Non-null only while an exchange is waiting; packet and cancel handlers complete it
        /// through ?. so they do nothing when idle.
        /// </summary>
        TaskCompletionSource<DirectCommandReply> _commandTcs = null;

        public CommandSender(IConnectionController connectionController,
                             byte channelNo, byte eccCurve, ILog log)
        {
            _log = new Logger("CommandSender", log);
            _connectionController = connectionController;
            _channelNo = channelNo;
            _eccCurve = eccCurve;
            _context = EncryptionContext.GetContext(connectionController);
            // Both subscriptions are removed in Dispose.
            _connectionController.OperationCancelled += ConnectionController_OperationCancelled;
            _connectionController.PacketReceived += ConnectionController_PacketReceived;
        }

        private void ConnectionController_OperationCancelled(object sender, EventArgs e)
        {
            // A cancellation on the controller ends the pending exchange as cancelled.
            _commandTcs?.TrySetCanceled();
        }

        async void ConnectionController_PacketReceived(object sender, byte[] e)
        {
            // On Bluetooth a packet may be a bare remote error code; that fails the pending
            // exchange with the code before any header parsing.
            if (_connectionController.Connection.ConnectionType == DeviceConnectionType.Bluetooth)
            {
                var response = new RemoteCommandResponse(e);

                if (response.HasCode)
                {
                    _commandTcs?.TrySetException(new ValvavanException((ValvavanErrorCode)response.Code));
                    return;
                }
            }

            var hsPacket = new HsPacket(e);

            // A busy packet fails the exchange with DeviceIsBusy, which SendAndWaitResponse and
            // Authorize catch and turn into a delayed retry.
            if (hsPacket.IsDeviceBusy)
            {
                _commandTcs?.TrySetException(new ValvavanException(ValvavanErrorCode.DeviceIsBusy));
                return;
            }

            if (_connectionController.Connection.ConnectionType != DeviceConnectionType.Bluetooth)
            {
                // Ignore packets from other channels on USB
                if (hsPacket.C != _channelNo)
                    return;
            }

            await ProcessData(e);
        }

        async Task ProcessData(byte[] incomingPacket)
        {
            try
            {
                PacketProcessingResult processPacketResult;
                // A null argument asks the context for its next outgoing packet; a non-null one
                // feeds a received packet into it.
                if (incomingPacket == null)
                    processPacketResult = Cryptolib2.Process(_context);
                else
                    processPacketResult = Cryptolib2.Process(_context, incomingPacket);

                // Code 0 with no data means the context has nothing to send and no result yet, so
                // the method waits for more packets.
                if (processPacketResult.Code == 0 && processPacketResult.Data.Length == 0)
                    return;

                if (processPacketResult.Code == 0)
                {
                    if (processPacketResult.Data.Length > 0)
                    {
                        // First packet in USB key format
                        if (_connectionController.ExchangePacketSize > 0)
                        {
                            // The buffer is zero-filled up to ExchangePacketSize, for example 64
                            // bytes for USB. If the data is longer than that, CopyTo throws, and
                            // the catch below fails the exchange.
                            var preparedData = new byte[_connectionController.ExchangePacketSize];
                            processPacketResult.Data.CopyTo(preparedData, 0);
                            await _connectionController.SendPacketAsync(preparedData);
                        }
                        else
                        {
                            await _connectionController.SendPacketAsync(processPacketResult.Data);
                        }

                        // We send the empty packet to define that we can process the incoming data.
                        // We can do without it but our firmware require it.
                        // Now we should wait for the incoming packets and process they
                        await ProcessData(null);
                    }
                    return;
                }

                // The code == 0x9002
                if (processPacketResult.Code == 0x9002)
                {
                    // We send the empty packet to define that we can process the incoming data.
                    // We can do without it but our firmware require it.
                    // Now we should wait for the incoming packets and process they
                    await ProcessData(null);
                }
                // Outgoing multi packets from the device
                else if (processPacketResult.Code == 0x9100)
                {
                    // We ignore these incoming packets.
                    _log.WriteLine($">>> {incomingPacket.Length}");
                }
                // Incoming multi packets
                else if (processPacketResult.Code == 0x9101)
                {
                    // First packet in USB key format
                    if (_connectionController.ExchangePacketSize > 0)
                    {
                        var preparedData = new byte[_connectionController.ExchangePacketSize];
                        processPacketResult.Data.CopyTo(preparedData, 0);
                        await _connectionController.SendPacketAsync(preparedData);
                    }
                    else
                    {
                        await _connectionController.SendPacketAsync(processPacketResult.Data);
                    }
                }
                // Command done
                else if (processPacketResult.Code != 0)
                {
                    // Any other non-zero code, including firmware error codes, completes the
                    // exchange; callers interpret the code.
                    _commandTcs?.TrySetResult(new DirectCommandReply(processPacketResult));
                }
            }
            catch (Exception ex)
            {
                // Errors from the native calls or from sending reach the waiting method instead of
                // escaping the async void handler.
                _commandTcs?.TrySetException(ex);
            }
        }

        /// <summary>
        /// Elapsed time is measured from the start of the whole operation, not the last attempt.
        /// With timeout T and interval I, the operation is retried about T/I times before
        /// DeviceIsBusy escapes.
        /// </summary>
        async Task HandleDeviceBusy(DateTime startTimestamp)
        {
            int busyTimeout = SdkConfig.DeviceBusyTransmitTimeout;

            if ((DateTime.UtcNow - startTimestamp).TotalMilliseconds > busyTimeout)
            {
                _log.WriteLine($"Device was busy for {busyTimeout}ms, throwing error.");
                // Callers invoke this from inside a catch clause, so this exception is not caught
                // by sibling clauses and propagates to their callers.
                throw new ValvavanException(ValvavanErrorCode.DeviceIsBusy);
            }

            int delay = SdkConfig.DeviceBusyTransmitInterval;
            _log.WriteLine($"Device is busy, retrying in {delay}");
            await Task.Delay(delay);
        }

        async Task<DirectCommandReply> SendAndWaitResponse(DirectCommand command, int waitResponseTimeout)
        {
            DirectCommandReply result;
            var startTimestamp = DateTime.UtcNow;

            while (true)
            {
                try
                {
                    // A fresh completion source is used per attempt, so a result from a failed
                    // attempt cannot satisfy a retry.
                    _commandTcs = new TaskCompletionSource<DirectCommandReply>();

                    // Create request
                    Cryptolib2.Command(_context, _channelNo, command.Code, command.Data);

                    // Send last packet
                    await ProcessData(null);

                    // Wait response
                    result = await _commandTcs.Task.TimeoutAfter(waitResponseTimeout);
                    break;
                }
                catch (ValvavanException ex) when (ex.ErrorCode == ValvavanErrorCode.DeviceIsBusy)
                {
                    await HandleDeviceBusy(startTimestamp);
                }
                catch (ValvavanException ex)
                {
                    // Non-busy ValvavanExceptions become a reply carrying the error code and two
                    // zero data bytes, so callers get a reply rather than an exception; exceptions
                    // of other types propagate.
                    _log.WriteLine($"An error occured during sending, returning error code: {ex.ErrorCode}");
                    // Imitate DirectCommandReply error
                    result = new DirectCommandReply(new PacketProcessingResult((int)ex.ErrorCode, _channelNo, new byte[2]));
                    break;
                }
                finally
                {
                    // Clearing the source makes packets that arrive after completion or a timeout
                    // fall on null and be ignored.
                    _commandTcs = null;
                }
            }

            return result;
        }

        async Task SetCurve(IntPtr context, int channelNo)
        {
            // On channel 1 the curve is asked from the device, after a channel reset, through
            // DeviceInfo, and only if the context has none yet. Other channels reset and use the
            // curve given to the constructor.
            if (channelNo == 1)
            {
                if (EncryptionContext.GetContextCurve(context) == null)
                {
                    await SendCommand(new ControlCommand(BleCommandHelper.GetResetPacket(1).Data));
                    var reply = new DeviceInfoReply(await SendAndWaitResponse(new DeviceInfoCommand(), SdkConfig.DefaultCommandTimeout));
                    EncryptionContext.SetCurve(context, reply.EccCurve);
                }
            }
            else
            {
                await SendCommand(new ControlCommand(BleCommandHelper.GetResetPacket((byte)channelNo).Data));
                EncryptionContext.SetCurve(context, (Curve)_eccCurve);
            }
        }

        #region IHardwareContext

        /// <summary>
        /// Holds the sending queue for the whole authorization, including any curve setup, whose
        /// inner SendAndWaitResponse therefore must not take the queue again.
        /// </summary>
        public async Task<bool> Authorize(int waitResponseTimeout)
        {
            await _connectionController.SendingQueue.WaitAsync();
            try
            {
                _context = EncryptionContext.GetOrCreateContext(_connectionController);
                if (EncryptionContext.GetContextCurve(_context) == null)
                {
                    await SetCurve(_context, _channelNo);
                }
                var startTimestamp = DateTime.UtcNow;

                while (true)
                {
                    // The authorization request is rebuilt in the context on every attempt,
                    // including busy retries.
                    Cryptolib2.AuthorizeContext(_context, _channelNo);

                    try
                    {
                        _commandTcs = new TaskCompletionSource<DirectCommandReply>();

                        await ProcessData(null);
                        var result = await _commandTcs.Task.TimeoutAfter(waitResponseTimeout);

                        // Success returns true; any other code goes to ThrowFirmwareError, and
                        // false is returned only if that call does not throw. Exceptions other
                        // than busy are not converted here and propagate.
                        if (result.Code == (int)FwCommand.SUCCESS)
                        {
                            return true;
                        }
                        else
                        {
                            ValvavanException.ThrowFirmwareError(result.Code);
                            return false;
                        }
                    }
                    catch (ValvavanException ex) when (ex.ErrorCode == ValvavanErrorCode.DeviceIsBusy)
                    {
                        await HandleDeviceBusy(startTimestamp);
                    }
                    finally
                    {
                        _commandTcs = null;
                    }
                }
            }
            finally
            {
                _connectionController.SendingQueue.Release();
            }
        }

        /// <summary>
        /// Resets the channel's state in the native context without taking the sending queue; an
        /// AccessViolationException from the native call is logged and swallowed.
        /// </summary>
        public void ResetChannel()
        {
            try
            {
                _log.WriteLine($"Reset channel {_channelNo}");
                Cryptolib2.ResetContext(_context, _channelNo);

            }
            catch (AccessViolationException ex)
            {
                _log.WriteLine(ex, LogErrorSeverity.Error);
            }
        }

        #region SendCommand

        /// <summary>
        /// Serializes ordinary commands with every other exchange on this controller through
        /// SendingQueue.
        /// </summary>
        public async Task<DirectCommandReply> SendCommandAndWaitResponse(DirectCommand command, int waitResponseTimeout)
        {
            await _connectionController.SendingQueue.WaitAsync();
            try
            {
                return await SendAndWaitResponse(command, waitResponseTimeout);
            }
            finally
            {
                _connectionController.SendingQueue.Release();
            }
        }
        #endregion


        #region LoadKey/SendRequestToHes

        public async Task<RemoteCommandResponse> RelayCommandAndWaitResponse(RemoteCommand request, int waitResponseTimeout)
        {
            await _connectionController.SendingQueue.WaitAsync();
            try
            {
                var retryOnce = true;

                while (true)
                {
                    try
                    {
                        _commandTcs = new TaskCompletionSource<DirectCommandReply>();

                        // Create request
                        Cryptolib2.Relay(_context, request.Data);

                        // Send last packet
                        await ProcessData(null);

                        // Wait response
                        var reply = await _commandTcs.Task.TimeoutAfter(waitResponseTimeout);

                        // Challenge error, retry once
                        if ((reply.Code == 0xe10a || reply.Code == 0xe301) && retryOnce)
                        {
                            retryOnce = false;
                        }
                        else
                        {
                            // An empty reply with a non-success code becomes a code-only response;
                            // a reply that carries data is returned as data even when its code is
                            // not success.
                            if (reply.Data.Length == 0 && reply.Code != (int)FwCommand.SUCCESS)
                                return new RemoteCommandResponse(reply.Code);
                            return new RemoteCommandResponse(reply.Data);
                        }
                    }
                    catch (ValvavanException ex)
                    {
                        _log.WriteLine($"An error occured during relay, returning error code: {ex.ErrorCode}");
                        // Every ValvavanException, busy included, becomes an error response here;
                        // relays are not retried on busy.
                        return new RemoteCommandResponse((int)ex.ErrorCode);
                    }
                    finally
                    {
                        _commandTcs = null;
                    }
                }
            }
            finally { _connectionController.SendingQueue.Release(); }
        }

        #endregion

        /// <summary>
        /// Control commands go straight to the controller, bypassing both the sending queue and the
        /// crypto context.
        /// </summary>
        public async Task SendCommand(ControlCommand command)
        {
            await _connectionController.SendControlCommandAsync(command);
        }

        #endregion


        #region IDisposable Support

        bool disposedValue = false;
        /// <summary>
        /// Disposal only detaches the two event handlers, so a disposed sender stops reacting to
        /// the controller; repeated calls do nothing.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _connectionController.OperationCancelled -= ConnectionController_OperationCancelled;
                    _connectionController.PacketReceived -= ConnectionController_PacketReceived;
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
