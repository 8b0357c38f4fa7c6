/*
 * Drives a multi-scan fingerprint enrolment on a device and raises FingerprintSuccessfulScanned at
 * the start, after each accepted scan and at completion. Run sends add commands and waits on a
 * TaskCompletionSource that the FingerprintStateChanged handler resolves with a good or bad
 * result. A fresh source is created before each command, so each result is matched to the scan
 * that produced it. However Run exits, the handler is detached and the device operation is
 * cancelled.
 */
using Valvavan.SDK.Communication.Command.Fingerprint;
using Valvavan.SDK.Communication.Device;
using Valvavan.SDK.Communication.Interfaces;
using Valvavan.SDK.Communication.Utils;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Valvavan.SDK.Communication.Fingerprint
{
    public class FingerprintSuccessfulScannedArgs
    {
        public AddFingerprintState State { get; set; }
    }

    public sealed class AddFingerprintProcedure
    {
        const sbyte FP_COMMANDS_TIMEOUT = 20;

        public event EventHandler<FingerprintSuccessfulScannedArgs> FingerprintSuccessfulScanned;

        /// <summary>
        /// Shared between Run and the event handler; TrySetResult keeps only the first result for
        /// each source.
        /// </summary>
        TaskCompletionSource<bool> _tcs = new TaskCompletionSource<bool>();

        public async Task Run(IDevice device, CancellationToken ct)
        {
            _tcs = new TaskCompletionSource<bool>();
            device.FingerprintStateChanged += Device_FingerprintStateChanged;
            try
            {
                var fpInfo = await device.GetFingerprintInfo();
                if(fpInfo == null)
                {
                    return;
                }
                
                // A leftover operation on the device is cancelled before a new one starts.
                if (fpInfo.Status != FpAddStatus.FpAddStatus_Idle)
                {
                    await device.CancelFingerprintOperation(FP_COMMANDS_TIMEOUT);
                }
                ct.ThrowIfCancellationRequested();
                await device.AddFingerprint(true, FP_COMMANDS_TIMEOUT); // AddFingerprintCommand with channel param true give first result

                // When this is false, enrolment ends with FingerprintOperationTimeout; only the
                // later scans are retried.
                if (await _tcs.Task.TimeoutAfter(10_000, ct))
                {
                    FingerprintSuccessfulScanned?.Invoke(this, new FingerprintSuccessfulScannedArgs { State = AddFingerprintState.Begin });

                    sbyte maxEntries = fpInfo.MaxSamplesRequired;
                    // Counts the first scan. For example, with MaxSamplesRequired 3, two more good
                    // scans raise Next and then Completed.
                    int submittedEntries = 1;
                    while (true)
                    {
                        await Task.Delay(500);
                        ct.ThrowIfCancellationRequested();

                        _tcs = new TaskCompletionSource<bool>();
                        var addNextResult = await device.AddFingerprint(false, FP_COMMANDS_TIMEOUT);

                        // Bad scans do not count and have no retry limit here; the loop ends only
                        // on completion, cancellation or an exception.
                        if (await _tcs.Task.TimeoutAfter(10_000, ct))
                        {
                            // successful scan
                            submittedEntries++;
                        }
                        else
                        {
                            // bad scan: the same sample is asked for again
                            continue;
                        }

                        if (addNextResult.RemainingEntries == 0 || submittedEntries == maxEntries)
                        {
                            // this was the last scan
                            FingerprintSuccessfulScanned?.Invoke(this, new FingerprintSuccessfulScannedArgs { State = AddFingerprintState.Completed });
                            return;
                        }

                        FingerprintSuccessfulScanned?.Invoke(this, new FingerprintSuccessfulScannedArgs { State = AddFingerprintState.Next });
                        continue;
                    }
                }
                else
                {
                    throw new ValvavanException(ValvavanErrorCode.FingerprintOperationTimeout);
                }
            }
            catch (TimeoutException)
            {
                throw new ValvavanException(ValvavanErrorCode.FingerprintOperationTimeout);
            }
            finally
            {
                device.FingerprintStateChanged -= Device_FingerprintStateChanged;
                await device.CancelFingerprintOperation(FP_COMMANDS_TIMEOUT);
            }
        }

        /// <summary>
        /// Reads byte 2 of the state data. Values other than the two checked leave the current wait
        /// pending.
        /// </summary>
        void Device_FingerprintStateChanged(object sender, FingerprintStateEventArgs e)
        {
            if (e.State.Data[2] == 0x91)
            {
                _tcs.TrySetResult(true); // Good scan
            }
            else if (e.State.Data[2] == 0xE0)
            {
                _tcs.TrySetResult(false); // Bad scan
            }
        }
    }
}
