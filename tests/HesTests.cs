using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Valvavan.SDK.Communication;
using Valvavan.SDK.Communication.BLE;
using Valvavan.SDK.Communication.Connection;
using Valvavan.SDK.Communication.Device;
using Valvavan.SDK.Communication.HES.Client;
using Valvavan.SDK.Communication.HES.Client.Authentication;
using Valvavan.SDK.Communication.Logging;
using Valvavan.SDK.Communication.Utils;
using Valvavan.SDK.Communication.Workstation;
using Valvavan.Stubs.Hes;
using Valvavan.Stubs.Vault;
using Xunit;

namespace Valvavan.Tests
{
    // J13-J15: the SDK's HES client against the HES stand-in on 127.0.0.1 (J14's relay also against the vault stand-in).
    [Collection(DeviceTests.VaultCollection)]
    public class HesTests
    {
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        // The caller's side of workstation authorization, as a library caller hands it in
        sealed class Workstation : IAuthCertificateProvider, IWorkstationInfoProvider, IHesAccessManager, ILog
        {
            public X509Certificate2 Certificate = NewCertificate();
            public string InfoId;
            public int AccessKeysSaved;

            public Workstation() => InfoId = WorkstationId;

            public string WorkstationId { get; } = "WS-" + Guid.NewGuid().ToString("N");
            public bool IsAlarmTurnOn => false;
            public X509Certificate2 GetAuthenticationCertificate() => Certificate;
            public WorkstationInfo GetWorkstationInfo() => new WorkstationInfo { Id = InfoId, MachineName = "TEST-PC" };

            public event EventHandler<EventArgs> AccessGranted { add { } remove { } }
            public event EventHandler<EventArgs> AccessRetracted { add { } remove { } }
            public void SaveAccessKey() => AccessKeysSaved++;
            public void ClearAccessKey() => AccessKeysSaved = 0;
            public bool HasAccessKey() => AccessKeysSaved > 0;

            public void WriteLine(string source, string message, LogErrorSeverity severity = LogErrorSeverity.Information, string stackTrace = null) { }
            public void WriteLine(string source, Exception ex, LogErrorSeverity severity = LogErrorSeverity.Error) { }
            public void WriteLine(string source, string message, Exception ex, LogErrorSeverity severity = LogErrorSeverity.Error) { }
            public void WriteDebugLine(string source, string message, LogErrorSeverity severity = LogErrorSeverity.Debug) { }
            public void WriteDebugLine(string source, Exception ex, LogErrorSeverity severity = LogErrorSeverity.Debug) { }
            public void WriteDebugLine(string source, string message, Exception ex, LogErrorSeverity severity = LogErrorSeverity.Error) { }
            public void Shutdown() { }

            public AuthTokenProvider NewTokenProvider() => new AuthTokenProvider(new HesApiRequests(), this, this, this, this);

            static X509Certificate2 NewCertificate()
            {
                using var rsa = RSA.Create(2048);
                return new CertificateRequest(SdkCertificateUtils.CERTIFICATE_SUBJECT_NAME, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                    .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            }
        }

        [Fact]
        public async Task J13_AuthTokenProvider_AuthorizesWorkstationAndReusesToken()
        {
            await using var hes = await HesServer.StartAsync();
            var ws = new Workstation();
            var provider = ws.NewTokenProvider();

            var token = await provider.GetToken(hes.Address);
            Assert.Equal(ws.WorkstationId, new JwtSecurityTokenHandler().ReadJwtToken(token).Subject);
            Assert.Equal(1, ws.AccessKeysSaved);
            Assert.Equal(token, await provider.GetToken(hes.Address));
            Assert.Equal(1, ws.AccessKeysSaved);

            provider.Revoke();
            Assert.NotEqual(token, await provider.GetToken(hes.Address));
            provider.Revoke();
        }

        [Fact]
        public async Task J13_AuthorizationRefusals()
        {
            await using var hes = await HesServer.StartAsync();
            var ws = new Workstation();
            var provider = ws.NewTokenProvider();
            await provider.UpdateAuthorization(hes.Address);
            provider.Revoke();

            // the HES keeps the certificate the workstation first registered: a signature by another key is refused
            ws.Certificate = new Workstation().Certificate;
            var refused = await Assert.ThrowsAsync<HesException>(() => provider.UpdateAuthorization(hes.Address));
            Assert.Equal(ValvavanErrorCode.HesVerificationFailed, refused.ErrorCode);

            // a registration the HES answers with a plain 400
            ws.InfoId = null;
            var unavailable = await Assert.ThrowsAsync<ValvavanException>(() => provider.UpdateAuthorization(hes.Address));
            Assert.Equal(ValvavanErrorCode.HesAuthorizationApiUnavailable, unavailable.ErrorCode);
        }

        [Fact]
        public async Task J14_HubConnectivity()
        {
            var ws = new Workstation();
            await using var hes = await HesServer.StartAsync();
            // the hub answers 401 to a caller without a token: it is there
            Assert.True(await HubConnectivityChecker.CheckHubConnectivity(hes.Address, ws));

            // a port held by a socket that does not listen: nothing answers there
            using var idle = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            idle.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            Assert.False(await HubConnectivityChecker.CheckHubConnectivity($"http://{idle.LocalEndPoint}", ws));
        }

        [Fact]
        public async Task J14_SignalRRemoteDeviceProxy_RelaysHubCommandsToTheVault()
        {
            await using var hes = await HesServer.StartAsync();
            var ws = new Workstation();
            var vault = new Vault(new VaultOptions { SerialNo = "VV0000000014" });
            var coordinator = new ConnectionManagersCoordinator();
            coordinator.AddConnectionManager(new VaultConnectionManager(vault));
            var devices = new DeviceManager(coordinator, null);
            coordinator.Start();
            var device = Assert.Single(devices.Devices);
            Assert.True(await device.WaitInitialization((int)Timeout.TotalMilliseconds, CancellationToken.None));

            var tokens = ws.NewTokenProvider();
            var proxy = new SignalRRemoteDeviceProxy((Device)device, hes.Address, ws.WorkstationId, tokens, ws);
            devices.AddDeviceChannelProxy(proxy, device, 3);
            await proxy.Start();
            Assert.True(SpinWait.SpinUntil(() => hes.IsDeviceConnected("VV0000000014"), Timeout));

            // the remote end authorizes its channel 3 through the hub and resets it with a control command
            var nonce = Enumerable.Range(0, 32).Select(i => (byte)(i * 5)).ToArray();
            var verify = await hes.SendRemoteCommand("VV0000000014", Relay(3, FwCommand.VERIFY, new[] { device.EccCurve }.Concat(nonce).ToArray()), Timeout);
            Assert.Equal(new byte[] { 0xA0, 0x01, 32, 0 }.Concat(nonce), verify.Data);
            Assert.True(vault.IsChannelVerified(3));
            await hes.SendControlRemoteCommand("VV0000000014", BleCommandHelper.GetResetPacket(3).Data);
            Assert.True(SpinWait.SpinUntil(() => !vault.IsChannelVerified(3), Timeout));

            // a vault that is gone answers with an error reply
            await vault.PowerOff();
            var failed = await hes.SendRemoteCommand("VV0000000014", Relay(3, FwCommand.PING, new byte[] { 1 }), Timeout);
            Assert.Null(failed.Data);
            Assert.NotEmpty(failed.ErrorMessage);

            await proxy.Shutdown(false);
            Assert.True(SpinWait.SpinUntil(() => !hes.IsDeviceConnected("VV0000000014"), Timeout));
            tokens.Revoke();

            // removing the proxy shuts it down once more; that does no harm and frees its channel
            var removed = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            devices.DeviceRemoved += (s, e) => removed.TrySetResult(e.Device);
            devices.RemoveDeviceChannel(proxy);
            Assert.Same(proxy, await removed.Task.WaitAsync(Timeout));
            Assert.Contains((byte)3, devices.GetAvailableChannels(device));
        }

        /// <summary>Remote buffer for the channel library's relay: the channel, then the message (id BE, length LE, data).</summary>
        static byte[] Relay(byte channel, FwCommand id, byte[] data) =>
            new[] { channel, (byte)((int)id >> 8), (byte)id, (byte)data.Length, (byte)(data.Length >> 8) }.Concat(data).ToArray();

        [Fact]
        public async Task J15_EndpointCertificateManager_TrustsSelfSignedEndpointOnlyWhenAllowed()
        {
            await using var hes = await HesServer.StartAsync(https: true);
            var ws = new Workstation();
            var provider = ws.NewTokenProvider();
            await Assert.ThrowsAsync<HttpRequestException>(() => provider.UpdateAuthorization(hes.Address));
            Assert.False(await HubConnectivityChecker.CheckHubConnectivity(hes.Address, ws));

            EndpointCertificateManager.Enable();
            try
            {
                await Assert.ThrowsAsync<HttpRequestException>(() => provider.UpdateAuthorization(hes.Address));
                EndpointCertificateManager.AllowCertificate(hes.Address);
                Assert.NotEmpty(await provider.GetToken(hes.Address));
                Assert.True(await HubConnectivityChecker.CheckHubConnectivity(hes.Address, ws));
                provider.Revoke();

                EndpointCertificateManager.DisableCertificate(hes.Address);
                await Assert.ThrowsAsync<HttpRequestException>(() => provider.UpdateAuthorization(hes.Address));
                Assert.False(await HubConnectivityChecker.CheckHubConnectivity(hes.Address, ws));
            }
            finally
            {
                EndpointCertificateManager.Disable();
            }
        }
    }
}
