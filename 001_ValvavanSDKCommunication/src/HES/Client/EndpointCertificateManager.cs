using Valvavan.SDK.Communication.Logging;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Valvavan.SDK.Communication.HES.Client
{
    /// <summary>
    /// Allows to add self-signed certificates to trusted list
    /// </summary>
    public static class EndpointCertificateManager
    {
        static bool _enabled = false;
        static HashSet<string> _allowedCertificates = new HashSet<string>();

        /// <summary>
        /// Applies the trusting configuration to the entire underlying http infrastructure.
        /// </summary>
        /// <param name="log"></param>
        public static void Enable(ILog log = null)
        {
            if (_enabled)
            {
                // Already enabled
                return;
            }

            _enabled = true;
            ServicePointManager.ServerCertificateValidationCallback += Validate;
            Log(log, "Enabled");
        }

        /// <summary>
        /// Removes the trusting configuration to the entire underlying http infrastructure.
        /// </summary>
        /// <param name="log"></param>
        public static void Disable(ILog log = null)
        {
            ServicePointManager.ServerCertificateValidationCallback -= Validate;
            _enabled = false;
            Log(log, "Disabled");
        }

        /// <param name="domain">URL prefix, for example "https://domain:1234", "https://domain:1234/api/exported/smth?id=12", but not http://domain:1234"</param>
        public static void AllowCertificate(string domain)
        {
            _allowedCertificates.Add(domain);
        }

        public static void DisableCertificate(string domain)
        {
            _allowedCertificates.Remove(domain);
        }

        /// <summary>
        /// Clears all allowed endpoint registrations
        /// </summary>
        public static void DisableAllCertificates()
        {
            _allowedCertificates.Clear();
        }

        /// <summary>
        /// Applies the trusting configuration to a handler of the SDK's own http clients, which do not go through ServicePointManager.
        /// </summary>
        internal static HttpMessageHandler ConfigureHandler(HttpMessageHandler handler)
        {
            if (handler is HttpClientHandler httpClientHandler)
                httpClientHandler.ServerCertificateCustomValidationCallback = (request, certificate, chain, sslPolicyErrors) => IsTrusted(request.RequestUri, sslPolicyErrors);
            return handler;
        }

        private static bool Validate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return IsTrusted((sender as HttpWebRequest)?.Address, sslPolicyErrors);
        }

        private static bool IsTrusted(Uri requestUri, SslPolicyErrors sslPolicyErrors)
        {
            if (_enabled)
            {
                // try to find a registered endpoint that is a prefix of the request uri
                foreach (var allowedDomain in _allowedCertificates)
                {
                    if (IsAllowedEndpoint(requestUri, allowedDomain))
                    {
                        return true;
                    }
                }
            }

            return sslPolicyErrors == SslPolicyErrors.None;
        }

        private static bool IsAllowedEndpoint(Uri requestUri, string allowedDomain)
        {
            if (requestUri == null || string.IsNullOrEmpty(allowedDomain))
                return false;

            if (!Uri.TryCreate(allowedDomain, UriKind.Absolute, out var allowedUri))
                return false;

            // scheme, host and port must match exactly, the remaining part is compared as a prefix
            return string.Equals(requestUri.Scheme, allowedUri.Scheme, StringComparison.OrdinalIgnoreCase)
                && string.Equals(requestUri.IdnHost, allowedUri.IdnHost, StringComparison.OrdinalIgnoreCase)
                && requestUri.Port == allowedUri.Port
                && requestUri.AbsoluteUri.StartsWith(allowedDomain, StringComparison.InvariantCultureIgnoreCase);
        }

        private static void Log(ILog log, string message)
        {
            if (log != null)
            {
                log.WriteLine(nameof(EndpointCertificateManager), message, LogErrorSeverity.Information);
            }
        }

        private static void Log(ILog log, Exception ex)
        {
            if (log != null)
            {
                log.WriteLine(nameof(EndpointCertificateManager), ex, LogErrorSeverity.Error);
            }
        }
    }
}
