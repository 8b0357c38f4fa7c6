/*
 * Tests whether text looks like a URL and extracts a domain or a Uri from it. IsUrl accepts an
 * absolute URI with one of the listed schemes, or a regex match that also admits forms without a
 * scheme. TryGetDomain depends on IsUrl and then parses with Uri, falling back to plain string
 * cutting when parsing fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Valvavan.SDK.Communication.Utils
{
    public static class UrlUtils
    {
        /// <summary>
        /// An optional http or https prefix, then a host with at least one dot-separated part, then
        /// at least one more allowed character; "a.bc" matches without any scheme.
        /// </summary>
        private const string IS_URL_REGEX = @"^(?:http(s)?:\/\/)?[\w.-]+(?:\.[\w\.-]+)+[\w\-\._~:/?#[\]@!\$&'\(\)\*\+,;=.]+$";

        public static bool IsUrl(string value)
        {
            bool uriMatch = false;
            List<string> validUriSchemes = new List<string>
            {
                Uri.UriSchemeFtp,
                Uri.UriSchemeGopher,
                Uri.UriSchemeHttp,
                Uri.UriSchemeHttps,
                Uri.UriSchemeNntp,
                Uri.UriSchemeNetTcp
            };
            if (Uri.TryCreate(value, UriKind.Absolute, out Uri urlTest))
                uriMatch = validUriSchemes.Contains(urlTest.Scheme);

            var regexUrl = new Regex(IS_URL_REGEX, RegexOptions.Singleline);
            bool regexMatch = regexUrl.IsMatch(value);

            return uriMatch || regexMatch;
        }

        public static bool TryGetDomain(string url, out string domain)
        {
            if (string.IsNullOrWhiteSpace(url) || !UrlUtils.IsUrl(url))
            {
                domain = null;
                return false;
            }

            try
            {
                var uri = new Uri(url);

                string scheme = uri.GetLeftPart(UriPartial.Scheme);
                string host = uri.GetLeftPart(UriPartial.Authority).Replace(scheme, "");
                if (host.StartsWith("www."))
                    host = host.Remove(0, 4);
                if (!string.IsNullOrWhiteSpace(host))
                {
                    domain = host;
                    return true;
                }           
            }
            catch (Exception) { }

            if (url.Contains("/"))
                url = url.Substring(0, url.IndexOf('/'));
            if (url.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
                url = url.Remove(0, 4);
            domain = url;
            return true;
        }

        public static bool TryGetDomainFromFomattedUrl(string url, out string domain)
        {
            // An empty string, or one not starting with '@' or '#', goes straight to TryGetDomain;
            // the emptiness test keeps url[0] from being read.
            if (string.IsNullOrEmpty(url) || (url[0] != '@' && url[0] != '#'))
                return TryGetDomain(url, out domain);

            if (TryGetDomain(url.RemoveSpecialSymbols(), out string d))
            {
                // The leading marker is stripped for the lookup, then passed to AddSpecialSymbol
                // together with the found domain.
                domain = d.AddSpecialSymbol(url[0].ToString());
                return true;
            }
            else
            {
                domain = null;
                return false;
            }
        }

        public static bool TryGetUri(string hostNameOrAddress, out Uri uri)
        {
            uri = null;
            if (!string.IsNullOrWhiteSpace(hostNameOrAddress))
            {
                try
                {
                    if (!hostNameOrAddress.Contains(Uri.SchemeDelimiter))
                        hostNameOrAddress = Uri.UriSchemeHttp + Uri.SchemeDelimiter + hostNameOrAddress;

                    uri = new Uri(hostNameOrAddress);
                }
                catch (Exception) { }
            }
            return uri != null;
        }
    }
}
