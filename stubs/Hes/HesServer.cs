/*
 * Stands in for the enterprise server (HES) that the SDK's HES client talks to. Hosts, on 127.0.0.1 with a free
 * port, the identity API, appHub and deviceHub (both only for a bearer token the identity API issued), optionally
 * over HTTPS with a self-signed certificate, and lets its owner send remote commands to a connected device proxy
 * as the real server does.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Valvavan.Stubs.Hes
{
    public sealed class HesServer : IAsyncDisposable
    {
        readonly WebApplication _app;
        readonly DeviceConnections _devices;
        readonly IHubContext<DeviceHub> _deviceHub;

        /// <summary>Base address with a trailing slash, e.g. "http://127.0.0.1:5123/".</summary>
        public string Address { get; }

        HesServer(WebApplication app)
        {
            _app = app;
            _devices = app.Services.GetRequiredService<DeviceConnections>();
            _deviceHub = app.Services.GetRequiredService<IHubContext<DeviceHub>>();
            Address = app.Urls.First().TrimEnd('/') + "/";
        }

        public static async Task<HesServer> StartAsync(bool https = false, TimeSpan? tokenLifetime = null)
        {
            var identity = new IdentityService(tokenLifetime ?? TimeSpan.FromMinutes(10));
            var certificate = https ? CreateSelfSignedCertificate() : null;

            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0, listen =>
            {
                if (certificate != null)
                    listen.UseHttps(certificate);
            }));
            builder.Services.AddSignalR();
            builder.Services.AddSingleton<DeviceConnections>();

            var app = builder.Build();

            // The hubs take only a token that the identity API issued and that has not expired
            app.Use(async (context, next) =>
            {
                if (context.Request.Path.StartsWithSegments("/appHub") || context.Request.Path.StartsWithSegments("/deviceHub"))
                {
                    string authorization = context.Request.Headers.Authorization;
                    string token = authorization?.StartsWith("Bearer ") == true
                        ? authorization.Substring("Bearer ".Length)
                        : context.Request.Query["access_token"];
                    if (!identity.IsValidToken(token))
                    {
                        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                        return;
                    }
                }
                await next();
            });

            app.MapPost("/api/identity/registerworkstation", (WorkstationRegistration registration) => identity.Register(registration));
            app.MapGet("/api/identity/tokenchallenge", () => identity.IssueChallenge());
            app.MapPost("/api/identity/workstationtoken", (TokenCredentials credentials) => identity.IssueToken(credentials));
            app.MapHub<AppHub>("/appHub");
            app.MapHub<DeviceHub>("/deviceHub");

            await app.StartAsync();
            return new HesServer(app);
        }

        public bool IsDeviceConnected(string deviceId) => _devices.IsConnected(deviceId);

        /// <summary>Relays an encrypted command to the device's proxy and waits for its RemoteCommandResponse.</summary>
        public async Task<RemoteCommandResult> SendRemoteCommand(string deviceId, byte[] data, TimeSpan timeout)
        {
            var connectionId = _devices.GetConnection(deviceId);
            var tcs = _devices.Expect(connectionId);
            try
            {
                await _deviceHub.Clients.Client(connectionId).SendAsync("SendRemoteCommand", new RemoteCommandPayload(data));
                return await tcs.Task.WaitAsync(timeout);
            }
            finally
            {
                _devices.Forget(connectionId, tcs);
            }
        }

        /// <summary>Passes a control command to the device's proxy; no answer comes back.</summary>
        public Task SendControlRemoteCommand(string deviceId, byte[] data)
        {
            return _deviceHub.Clients.Client(_devices.GetConnection(deviceId)).SendAsync("SendControlRemoteCommand", new RemoteCommandPayload(data));
        }

        public async ValueTask DisposeAsync()
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }

        static X509Certificate2 CreateSelfSignedCertificate()
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
            return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
        }
    }
}
