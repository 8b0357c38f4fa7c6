/*
 * Probes whether an HES hub answers at a base address by opening a throwaway SignalR connection to
 * its appHub endpoint. The connection is disposed afterwards. A successful start counts as
 * reachable, and so does an HttpRequestException whose message mentions 401. Any other exception
 * is logged and yields false.
 */
using Valvavan.SDK.Communication.Logging;
using Valvavan.SDK.Communication.Utils;
using Microsoft.AspNetCore.SignalR.Client;
using System;
using System.Threading.Tasks;

namespace Valvavan.SDK.Communication.HES.Client
{
    /// <summary>
    /// HES connectivity checker.
    /// </summary>
    public static class HubConnectivityChecker
    {
        /// <summary>
        /// Checks the readiness of the hub at the specified address.
        /// </summary>
        /// <returns>true, if the address is valid and reachable, false otherwise.</returns>
        /// <param name="address">Address to validate.</param>
        public static async Task<bool> CheckHubConnectivity(string address, ILog log)
        {
            HubConnection hubConnection = null;

            try
            {
                StringUtils.EnsureTrailingChar(ref address, "/");
                string hubAddress = address + "appHub";

                hubConnection = new HubConnectionBuilder().WithUrl(hubAddress, options =>
                {
                    // A fresh GUID-based WorkstationId gives each probe a distinct identity
                    // header. The handler factory delegates certificate handling to
                    // EndpointCertificateManager.
                    options.Headers["WorkstationId"] = $"ConnectivityCheck_{Guid.NewGuid()}";
                    options.HttpMessageHandlerFactory = EndpointCertificateManager.ConfigureHandler;
                }).Build();

                await hubConnection.StartAsync();

                return true;
            }
            catch (Exception ex)
            {
                // A 401 means the server responded but rejected the probe, so the hub is treated
                // as reachable.
                if (ex is System.Net.Http.HttpRequestException && ex.Message.Contains("401"))
                {
                    return true;
                }

                log.WriteLine("HubConnectivityChecker", $"Connectivity check failed due to the following error:{Environment.NewLine}{ex.FlattenMessage()}", LogErrorSeverity.Error, null);
                return false;
            }
            finally
            {
                // If building fails, hubConnection stays null, so disposal only runs for a
                // connection that was actually created.
                if (hubConnection != null)
                {
                    await hubConnection.DisposeAsync();
                }
            }
        }
    }
}
