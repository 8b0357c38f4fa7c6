/*
 * Waits until the device no longer requires a master key; it sends no command itself. Run
 * subscribes to access-level changes and returns true at once if the key is not required,
 * otherwise it waits for a change. A timeout is reported as DeviceAuthorizationFailed, not as a
 * timeout code.
 */
using Valvavan.SDK.Communication.Device;
using Valvavan.SDK.Communication.Interfaces;
using Valvavan.SDK.Communication.Utils;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Valvavan.SDK.Communication.Tasks
{
    public class WaitMasterKeyProc
    {
        readonly IDevice _device;
        readonly TaskCompletionSource<bool> _tcs = new TaskCompletionSource<bool>();

        public WaitMasterKeyProc(IDevice device)
        {
            _device = device;
        }

        void Device_AccessLevelChanged(object sender, AccessLevel al)
        {
            // Only a change that clears the master-key requirement ends the wait; other
            // access-level changes are ignored.
            if (!al.IsMasterKeyRequired)
                _tcs.TrySetResult(true);
        }

        public async Task<bool> Run(int timeout, CancellationToken ct)
        {
            try
            {
                // Attached before the check so that a change arriving between the check and the
                // await still completes _tcs.
                _device.AccessLevelChanged += Device_AccessLevelChanged;

                if (!_device.AccessLevel.IsMasterKeyRequired)
                    return true;

                return await _tcs.Task.TimeoutAfter(timeout, ct);
            }
            catch (TimeoutException)
            {
                throw new ValvavanException(ValvavanErrorCode.DeviceAuthorizationFailed);
            }
            finally
            {
                _device.AccessLevelChanged -= Device_AccessLevelChanged;
            }
        }
    }
}
