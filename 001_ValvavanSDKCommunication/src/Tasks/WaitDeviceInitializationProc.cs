/*
 * Waits for a connected device to finish initialization. Run returns false only when the device is
 * not connected, and true when the device is already initialized or becomes initialized. It throws
 * a DeviceInitializationTimeout ValvavanException if the Initialized event does not arrive in
 * time.
 */
using Valvavan.SDK.Communication.Interfaces;
using Valvavan.SDK.Communication.Utils;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Valvavan.SDK.Communication.Tasks
{
    class WaitDeviceInitializationProc
    {
        readonly IDevice _device;
        readonly TaskCompletionSource<bool> _tcs = new TaskCompletionSource<bool>();

        public WaitDeviceInitializationProc(IDevice device)
        {
            _device = device;
        }

        void Device_Initialized(object sender, EventArgs e)
        {
            _tcs.TrySetResult(true);
        }

        public async Task<bool> Run(int timeout, CancellationToken ct)
        {
            try
            {
                if (!_device.IsConnected)
                    return false;

                // Subscribed before the IsInitialized check so that an initialization finishing
                // between the check and the await still completes _tcs.
                _device.Initialized += Device_Initialized;

                if (_device.IsInitialized)
                    return true;

                return await _tcs.Task.TimeoutAfter(timeout, ct);
            }
            catch (TimeoutException)
            {
                throw new ValvavanException(ValvavanErrorCode.DeviceInitializationTimeout);
            }
            finally
            {
                _device.Initialized -= Device_Initialized;
            }
        }
    }
}
