/*
 * Stands in for the HES identity API that HesApiRequests calls (api/identity/registerworkstation,
 * tokenchallenge, workstationtoken): a workstation registers its public certificate, fetches a one-time
 * challenge, signs it with its private key and trades the signature for a short JWT that the hubs accept.
 */
using System;
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Http;
using Microsoft.IdentityModel.Tokens;

namespace Valvavan.Stubs.Hes
{
    // The SDK's WorkstationInfoDTO and TokenCredentialsDTO as they arrive on the wire (only the fields read here)
    public sealed class WorkstationRegistration
    {
        public string Id { get; set; }
        public string Certificate { get; set; }
    }

    public sealed class TokenCredentials
    {
        public string RecipientId { get; set; }
        public string TokenChallenge { get; set; }
        public string Signature { get; set; }
    }

    // The SDK's HesResponse on the wire; codes are values of its ValvavanErrorCode
    public sealed record HesResponse(int Code, string Message)
    {
        public const int Ok = 0;
        public const int HesUnknownError = 0x258;
        public const int HesVerificationFailed = 0x25A;
        public const int HesAuthorizationFailed = 0x26F;
    }

    sealed class IdentityService
    {
        const string ISSUER = "hes-stand-in";

        readonly ConcurrentDictionary<string, X509Certificate2> _workstations = new ConcurrentDictionary<string, X509Certificate2>();
        readonly ConcurrentDictionary<string, DateTime> _challenges = new ConcurrentDictionary<string, DateTime>();
        readonly SymmetricSecurityKey _key = new SymmetricSecurityKey(RandomNumberGenerator.GetBytes(32));
        readonly JwtSecurityTokenHandler _handler = new JwtSecurityTokenHandler();
        readonly TimeSpan _tokenLifetime;
        readonly TimeSpan _challengeLifetime = TimeSpan.FromMinutes(1);

        public IdentityService(TimeSpan tokenLifetime)
        {
            _tokenLifetime = tokenLifetime;
        }

        // A workstation's certificate is bound when it first registers; registering again keeps it
        public IResult Register(WorkstationRegistration registration)
        {
            if (string.IsNullOrEmpty(registration?.Id))
                return Results.Text("Workstation id is missing", statusCode: StatusCodes.Status400BadRequest);

            X509Certificate2 certificate;
            try
            {
                certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(registration.Certificate ?? string.Empty));
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException)
            {
                return Results.Text("Workstation certificate is not valid", statusCode: StatusCodes.Status400BadRequest);
            }

            _workstations.TryAdd(registration.Id, certificate);
            return Results.Ok();
        }

        public IResult IssueChallenge()
        {
            var challenge = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            _challenges[challenge] = DateTime.UtcNow + _challengeLifetime;
            return Results.Text(challenge);
        }

        // A challenge is good for one token request; the signature must verify against the registered certificate
        public IResult IssueToken(TokenCredentials credentials)
        {
            if (credentials?.TokenChallenge == null
                || !_challenges.TryRemove(credentials.TokenChallenge, out var expires) || expires < DateTime.UtcNow)
                return Refuse(HesResponse.HesAuthorizationFailed, "Unknown or expired challenge");

            if (credentials.RecipientId == null || !_workstations.TryGetValue(credentials.RecipientId, out var certificate))
                return Refuse(HesResponse.HesAuthorizationFailed, "Workstation is not registered");

            if (!VerifySignature(certificate, credentials.TokenChallenge, credentials.Signature))
                return Refuse(HesResponse.HesVerificationFailed, "Signature does not match the registered certificate");

            var now = DateTime.UtcNow;
            var token = new JwtSecurityToken(ISSUER, null,
                new[]
                {
                    new Claim(JwtRegisteredClaimNames.Sub, credentials.RecipientId),
                    new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString("N"))
                },
                now, now + _tokenLifetime, new SigningCredentials(_key, SecurityAlgorithms.HmacSha256));
            return Results.Text(_handler.WriteToken(token));
        }

        public bool IsValidToken(string token)
        {
            if (string.IsNullOrEmpty(token))
                return false;

            try
            {
                _handler.ValidateToken(token, new TokenValidationParameters
                {
                    ValidIssuer = ISSUER,
                    ValidateAudience = false,
                    IssuerSigningKey = _key,
                    ClockSkew = TimeSpan.Zero
                }, out _);
                return true;
            }
            catch (Exception ex) when (ex is SecurityTokenException || ex is ArgumentException)
            {
                return false;
            }
        }

        static bool VerifySignature(X509Certificate2 certificate, string challenge, string signature)
        {
            try
            {
                using var rsa = certificate.GetRSAPublicKey();
                return rsa != null && rsa.VerifyData(Convert.FromBase64String(challenge), Convert.FromBase64String(signature ?? string.Empty),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch (FormatException)
            {
                return false;
            }
        }

        static IResult Refuse(int code, string message)
        {
            return Results.Json(new HesResponse(code, message), statusCode: StatusCodes.Status401Unauthorized);
        }
    }
}
