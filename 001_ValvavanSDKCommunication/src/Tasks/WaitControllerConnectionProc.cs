/*
 * Waits until a connection controller is connected, has failed, or the timeout passes, and always
 * answers with a bool. Run subscribes first. It answers at once for Connected (true) or Error
 * (false), and otherwise awaits _tcs, which the ConnectionStateChanged handler completes. The
 * handler is detached in finally.
 */
using Valvavan.SDK.Communication.Interfaces;
using Valvavan.SDK.Communication.Utils;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Valvavan.SDK.Communication.Tasks
{
    class WaitControllerConnectionProc
    {
        readonly IConnectionController _controller;
        readonly TaskCompletionSource<bool> _tcs = new TaskCompletionSource<bool>();

        public WaitControllerConnectionProc(IConnectionController controller)
        {
            _controller = controller;
        }

        void Device_Connected(object sender, EventArgs e)
        {
            _tcs.TrySetResult(true);
        }

        void Controller_ConnectionStateChanged(object sender, EventArgs e)
        {
            // Any change to a state other than Connected ends the wait with false, not only a
            // change to Error.
            if (_controller.State == ConnectionState.Connected)
                _tcs.TrySetResult(true);
            else
                _tcs.TrySetResult(false);
        }

        public async Task<bool> Run(int timeout, CancellationToken ct)
        {
            try
            {
                // Attached before the state checks so that a change arriving between a check and
                // the await still completes _tcs.
                _controller.ConnectionStateChanged += Controller_ConnectionStateChanged;

                if (_controller.State == ConnectionState.Connected)
                    return true;

                if (_controller.State == ConnectionState.Error)
                    return false;

                return await _tcs.Task.TimeoutAfter(timeout, ct);
            }
            catch (TimeoutException)
            {
                // Unlike the device waits, a timeout here is reported as false, not as an
                // exception.
                return false;
            }
            finally
            {
                _controller.ConnectionStateChanged -= Controller_ConnectionStateChanged;
            }
        }
    }
}
