/*
 * Brings the HES app connection up and reports whether it reached Connected before the timeout.
 * Run returns true at once if the connection is already connected. Otherwise it subscribes to
 * state changes, refreshes authorization for the server address, starts the connection and awaits
 * _tcs, which the state handler completes. Every failure path (timeout, HesException, any other
 * exception) gives false instead of throwing, and finally always detaches the handler.
 */
using Valvavan.SDK.Communication.HES.Client;
using Valvavan.SDK.Communication.HES.Client.Authentication;
using Valvavan.SDK.Communication.Logging;
using Valvavan.SDK.Communication.Utils;
using System;
using System.Threading.Tasks;

namespace Valvavan.SDK.Communication.Tasks
{
    class StartAndWaitHesConnectionProc
    {
        readonly Logger _log;
        readonly IHesAppConnection _hesAppConnection;
        readonly IAuthTokenProvider _authTokenProvider;
        /// <summary>
        /// Completed at most once per instance by the state handler; later TrySetResult calls have
        /// no effect.
        /// </summary>
        readonly TaskCompletionSource<bool> _tcs = new TaskCompletionSource<bool>();

        public StartAndWaitHesConnectionProc(IHesAppConnection hesAppConnection, IAuthTokenProvider authTokenProvider, ILog log)
        {
            _log = new Logger("StartAndWaitHesConnectionProc", log);
            _hesAppConnection = hesAppConnection;
            _authTokenProvider = authTokenProvider;
        }

        public async Task<bool> Run(string serverAddress, int timeout = 10_000)
        {
            try
            {
                if (_hesAppConnection.State == HesConnectionState.Connected)
                    return true;

                // Subscribed before Start so that a state change raised during or just after Start
                // still reaches the handler.
                _hesAppConnection.HubConnectionStateChanged += HesAppConnection_HubConnectionStateChanged;

                // Awaited before Start, so the connection starts only after the authorization
                // update finishes; if the update throws, Start is skipped and Run returns false.
                await _authTokenProvider.UpdateAuthorization(serverAddress);

                _hesAppConnection.Start();

                return await _tcs.Task.TimeoutAfter(timeout);
            }
            catch (TimeoutException)
            {
                return false;
            }
            catch (HesException ex)
            {
                // An authorization refusal is logged with the server's message; any other HES
                // error is logged as the exception itself.
                if (ex.ErrorCode == ValvavanErrorCode.HesAuthorizationFailed)
                    _log.WriteLine($"HES refused connection because workstation is not authorized: {ex.ServerErrorMessage}", LogErrorSeverity.Error);
                else
                    _log.WriteLine(ex, LogErrorSeverity.Error);

                return false;
            }
            catch (Exception ex)
            {
                _log.WriteLine(ex, LogErrorSeverity.Error);
                return false;
            }
            finally
            {
                _hesAppConnection.HubConnectionStateChanged -= HesAppConnection_HubConnectionStateChanged;
            }
        }

        private void HesAppConnection_HubConnectionStateChanged(object sender, EventArgs e)
        {
            // Only Connected and NotAuthorized end the wait; any other state leaves _tcs pending
            // until the timeout.
            if (_hesAppConnection.State == HesConnectionState.Connected)
                _tcs.TrySetResult(true);

            if (_hesAppConnection.State == HesConnectionState.NotAuthorized)
                _tcs.TrySetResult(false);
        }
    }
}
