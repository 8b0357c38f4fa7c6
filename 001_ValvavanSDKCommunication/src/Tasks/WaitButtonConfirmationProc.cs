/*
 * Waits for the user to confirm on the device button. Run subscribes to state and cancel events
 * and returns true if the access level no longer requires the button. Otherwise it sends a Confirm
 * request and waits until a state change clears the requirement, the device cancels the operation,
 * or the timeout expires, which becomes a ValvavanException.
 */
using Valvavan.SDK.Communication.Device;
using Valvavan.SDK.Communication.Interfaces;
using Valvavan.SDK.Communication.Utils;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Valvavan.SDK.Communication.Tasks
{
    class WaitButtonConfirmationProc
    {
        readonly IDevice _device;
        readonly TaskCompletionSource<bool> _tcs = new TaskCompletionSource<bool>();

        public WaitButtonConfirmationProc(IDevice device)
        {
            _device = device;
        }

        void Device_StateChanged(object sender, DeviceStateEventArgs e)
        {
            if (!e.State.AccessLevel.IsButtonRequired)
                _tcs.TrySetResult(true);
        }

        void Device_OperationCancelled(object sender, EventArgs e)
        {
            // Cancels _tcs; Run catches only TimeoutException, so a cancellation from the await is
            // not turned into a bool result.
            _tcs.TrySetCanceled();
        }

        public async Task<bool> Run(int timeout, CancellationToken ct)
        {
            try
            {
                // Both handlers are attached before the access-level check, so a change arriving
                // between the check and the await is not lost.
                _device.DeviceStateChanged += Device_StateChanged;
                _device.OperationCancelled += Device_OperationCancelled;

                if (!_device.AccessLevel.IsButtonRequired)
                    return true;

                // timeout / 1000 uses integer division: 30000 sends 30, and 500 sends 0.
                await _device.Confirm((ushort)(timeout / 1000));

                return await _tcs.Task.TimeoutAfter(timeout, ct);
            }
            catch (TimeoutException)
            {
                throw new ValvavanException(ValvavanErrorCode.ButtonConfirmationTimeout);
            }
            finally
            {
                _device.DeviceStateChanged -= Device_StateChanged;
                _device.OperationCancelled -= Device_OperationCancelled;
            }
        }
    }
}
