/*
 * Asks a device to search for a matching fingerprint and waits for the outcome. Run gives only a
 * bool, while RunWithResult also returns the reported state. Each mode has its own
 * TaskCompletionSource and handler, so a call completes only its own source. Both modes send
 * SearchFingerprint and await the first event from this device. Both turn a timeout into a
 * FingerprintConfirmationTimeout ValvavanException, and in finally both send a cancel before
 * detaching the handler.
 */
using Valvavan.SDK.Communication.Device;
using Valvavan.SDK.Communication.Interfaces;
using Valvavan.SDK.Communication.Utils;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Valvavan.SDK.Communication.Tasks
{
    sealed class WaitFingerprintConfirmationProc
    {
        const int FP_COMMANDS_TIMEOUT = 20;
        readonly IDevice _device;
        readonly TaskCompletionSource<bool> _tcs = new TaskCompletionSource<bool>();
        /// <summary>
        /// Used only by RunWithResult and kept apart from _tcs, so the two modes never share a
        /// completion.
        /// </summary>
        readonly TaskCompletionSource<FingerprintResult> _tcsWithResult = new TaskCompletionSource<FingerprintResult>();

        public WaitFingerprintConfirmationProc(IDevice device)
        {
            _device = device;
        }

        public async Task<bool> Run(int timeout, CancellationToken ct)
        {
            try
            {
                // Subscribed before the search command is sent, so an immediate status report is
                // still caught.
                _device.FingerprintStateChanged += Device_FingerprintStateChanged;
                await _device.SearchFingerprint(FP_COMMANDS_TIMEOUT, 1);
                return await _tcs.Task.TimeoutAfter(timeout, ct);

            }
            catch (TimeoutException)
            {
                throw new ValvavanException(ValvavanErrorCode.FingerprintConfirmationTimeout);
            }
            finally
            {
                // Runs on every exit, including after a successful match, and before the handler
                // is removed.
                await _device.CancelFingerprintOperation(FP_COMMANDS_TIMEOUT);
                _device.FingerprintStateChanged -= Device_FingerprintStateChanged;
            }
        }

        public async Task<FingerprintResult> RunWithResult(int timeout, CancellationToken ct)
        {
            try
            {
                _device.FingerprintStateChanged += Device_FingerprintStateChangedWithResult;
                await _device.SearchFingerprint(FP_COMMANDS_TIMEOUT, 1);
                // Same flow as Run, except that the awaited value carries the device state.
                return await _tcsWithResult.Task.TimeoutAfter(timeout, ct);

            }
            catch (TimeoutException)
            {
                throw new ValvavanException(ValvavanErrorCode.FingerprintConfirmationTimeout);
            }
            finally
            {
                await _device.CancelFingerprintOperation(FP_COMMANDS_TIMEOUT);
                _device.FingerprintStateChanged -= Device_FingerprintStateChangedWithResult;
            }
        }

        void Device_FingerprintStateChanged(object sender, FingerprintStateEventArgs e)
        {
            // Events from other devices, or from senders that are not IDevice, are ignored. The
            // first event from this device settles the result, and only Success_SEARCH counts as a
            // match.
            if (sender is IDevice device && device.Id == _device.Id)
            {
                if (e.State.Status == FingerprintStatus.Success_SEARCH)
                    _tcs.TrySetResult(true);
                else
                    _tcs.TrySetResult(false);
            }
        }
        void Device_FingerprintStateChangedWithResult(object sender, FingerprintStateEventArgs e)
        {
            if (sender is IDevice device && device.Id == _device.Id)
            {
                // Same rule as the bool handler, but a match carries e.State and a miss carries
                // null.
                if (e.State.Status == FingerprintStatus.Success_SEARCH)
                    _tcsWithResult.TrySetResult(new FingerprintResult(true, e.State));
                else
                    _tcsWithResult.TrySetResult(new FingerprintResult(false, null));
            }
        }
    }
}
