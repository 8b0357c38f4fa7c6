/*
 * Clears the fingerprints stored on a device and waits for the device's report. Run subscribes to
 * fingerprint state changes, sends the clear command and awaits the first event from this device.
 * The finally block sends a fingerprint cancel on every exit, on success as well as on timeout,
 * and then detaches the handler.
 */
using Valvavan.SDK.Communication.Device;
using Valvavan.SDK.Communication.Interfaces;
using Valvavan.SDK.Communication.Utils;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Valvavan.SDK.Communication.Tasks
{
    class WaitFingerprintClearingProc
    {
        /// <summary>
        /// Passed halved (10) to the clear command and whole (20) to the cancel command.
        /// </summary>
        const int FP_COMMANDS_TIMEOUT = 20;
        readonly IDevice _device;
        readonly TaskCompletionSource<FingerprintResult> _tcs = new TaskCompletionSource<FingerprintResult>();

        public WaitFingerprintClearingProc(IDevice device)
        {
            _device = device;
        }

        public async Task<FingerprintResult> Run(int timeout, CancellationToken ct)
        {
            try
            {
                // Attached before the clear command is sent, so an immediate status report is
                // still caught.
                _device.FingerprintStateChanged += Device_FingerprintStateChanged;
                await _device.ClearFingerprints(FP_COMMANDS_TIMEOUT / 2);
                return await _tcs.Task.TimeoutAfter(timeout, ct);

            }
            catch (TimeoutException)
            {
                throw new ValvavanException(ValvavanErrorCode.FingerprintConfirmationTimeout);
            }
            finally
            {
                await _device.CancelFingerprintOperation(FP_COMMANDS_TIMEOUT);
                _device.FingerprintStateChanged -= Device_FingerprintStateChanged;
            }
        }

        void Device_FingerprintStateChanged(object sender, FingerprintStateEventArgs e)
        {
            // Events from other devices, or from senders that are not IDevice, are ignored.
            if (sender is IDevice device && device.Id == _device.Id)
            {
                // The first event from this device decides: Success_CLEAR gives true with the
                // state, and any other status gives false with no state.
                if (e.State.Status == FingerprintStatus.Success_CLEAR)
                    _tcs.TrySetResult(new FingerprintResult(true, e.State));
                else
                    _tcs.TrySetResult(new FingerprintResult(false, null));
            }
        }
    }
}
