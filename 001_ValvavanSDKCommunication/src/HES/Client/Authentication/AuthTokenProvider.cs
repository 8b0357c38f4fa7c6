/*
 * Obtains and keeps a JWT for the HES server. It registers the workstation with its certificate,
 * signs a server challenge, and exchanges the signature for a token. GetToken reuses the cached
 * token until it expires. A one-shot timer renews the token at half its remaining lifetime by
 * rerunning the whole registration and challenge sequence, which re-arms the timer. Revoke drops
 * the token and stops the timer, so the next GetToken authorises from scratch.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Valvavan.SDK.Communication.HES.DTO;
using Valvavan.SDK.Communication.Logging;
using Valvavan.SDK.Communication.Utils;
using Valvavan.SDK.Communication.Workstation;

namespace Valvavan.SDK.Communication.HES.Client.Authentication
{
    public class AuthTokenProvider : IAuthTokenProvider
    {
        private readonly Logger _log;
        private readonly IHesApiRequests _hesApiRequests;
        private readonly IAuthCertificateProvider _certificateProvider;
        private readonly IWorkstationInfoProvider _workstationInfoProvider;
        private readonly IHesAccessManager _hesAccessManager;
        /// <summary>
        /// Address of the last authorisation, reused by the timer refresh.
        /// </summary>
        private string _hesAddress;
        private JwtSecurityToken _jwtSecurityToken;
        private readonly System.Timers.Timer _tokenRefreshTimer = new System.Timers.Timer();

        public AuthTokenProvider(IHesApiRequests hesApiRequests,
                                 IAuthCertificateProvider certificateProvider,
                                 IWorkstationInfoProvider workstationInfoProvider,
                                 IHesAccessManager hesAccessManager,
                                 ILog log)
        {
            _log = new Logger(nameof(AuthTokenProvider), log);
            _hesApiRequests = hesApiRequests;
            _certificateProvider = certificateProvider;
            _workstationInfoProvider = workstationInfoProvider;
            _hesAccessManager = hesAccessManager;

            _tokenRefreshTimer.Elapsed += TokenRefreshTimer_Elapsed;
            // One-shot timer; each RefreshToken sets a new interval and starts it again.
            _tokenRefreshTimer.AutoReset = false;
        }

        public async Task UpdateAuthorization(string hesAddress)
        {
            _hesAddress = hesAddress;

            X509Certificate2 privateCert = _certificateProvider.GetAuthenticationCertificate();
            // Exporting as Cert writes only the public certificate, not the private key.
            string publicKey = Convert.ToBase64String(privateCert.Export(X509ContentType.Cert));
            _log.WriteLine("Public certificate was exported successfully");

            _log.WriteLine("Collecting local workstation information");
            var ws = new WorkstationInfoDTO(_workstationInfoProvider.GetWorkstationInfo())
            {
                Certificate = publicKey
            };

            _log.WriteLine("Registering workstation on HES");
            await _hesApiRequests.RegisterWorkstationRequest(hesAddress, ws);
            _log.WriteLine("Workstation successfully registered on HES");

            string challenge = await _hesApiRequests.GetChallengeRequest(hesAddress);
            _log.WriteLine("Challenge phrase received from server");

            var signature = SdkCertificateUtils.SignData(privateCert, challenge);
            _log.WriteLine("Signature was created successfully");

            await RefreshToken(hesAddress, challenge, signature);
        }

        public async Task<string> GetToken(string hesAddress)
        {
            // ValidTo is in UTC, hence the comparison with UtcNow. A missing or expired token
            // triggers a full UpdateAuthorization with the given address.
            if (_jwtSecurityToken == null || _jwtSecurityToken.ValidTo < DateTime.UtcNow)
            {
                await UpdateAuthorization(hesAddress);
            }

            _log.WriteLine("Returning JWT token");
            return _jwtSecurityToken.RawData;
        }

        private async Task RefreshToken(string hesAddress, string challenge, string signature)
        {
            _log.WriteLine("Token refresh request");

            string rawToken = await _hesApiRequests.GetTokenRequest(hesAddress, new TokenCredentialsDTO
            {
                RecipientId = _workstationInfoProvider.WorkstationId,
                TokenChallenge = challenge,
                Signature = signature
            });

            var handler = new JwtSecurityTokenHandler();
            // ReadJwtToken only parses the token; it does not validate its signature or lifetime.
            _jwtSecurityToken = handler.ReadJwtToken(rawToken);
            _log.WriteLine("Token refreshed");

            // Refresh
            TimeSpan timeout = _jwtSecurityToken.ValidTo - DateTime.UtcNow;
            // Example: a token valid for 60 more minutes schedules the next refresh in 30 minutes.
            _tokenRefreshTimer.Interval = timeout.TotalMilliseconds / 2;
            _tokenRefreshTimer.Start();

            // Called after every successfully stored token.
            _hesAccessManager.SaveAccessKey();
        }

        /// <summary>
        /// This is an async void handler, so exceptions are caught and logged here because nothing
        /// awaits it.
        /// </summary>
        private async void TokenRefreshTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                _log.WriteLine("Token refresh timer elapsed");
                await UpdateAuthorization(_hesAddress);
            }
            catch (Exception ex)
            {
                _log.WriteLine(ex, LogErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Clears local state only; no server call is made.
        /// </summary>
        public void Revoke()
        {
            _log.WriteLine("Token revoke request");
            _jwtSecurityToken = null;
            _tokenRefreshTimer.Stop();
        }
    }
}
