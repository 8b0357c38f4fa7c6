/*
 * Sends a workstation's identity calls to a server: registration, fetching a token challenge and
 * requesting a workstation token. Each method joins the server URL with a fixed relative path and
 * sends the request through a new HttpClient whose handler applies EndpointCertificateManager's
 * certificate rules. Failed responses become SDK exceptions: the body is first read as a JSON
 * HesResponse and a non-Ok code is rethrown, and bodies that are not JSON fall through to
 * status-based errors.
 */
using Valvavan.SDK.Communication.HES.DTO;
using Valvavan.SDK.Communication.Utils;
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Valvavan.SDK.Communication.HES.Client
{
    public class HesApiRequests : IHesApiRequests
    {
        const string REGISTER_REQUEST = "api/identity/registerworkstation";
        const string CHALLENGE_REQUEST = "api/identity/tokenchallenge";
        const string TOKEN_REQUEST = "api/identity/workstationtoken";

        public async Task RegisterWorkstationRequest(string serverUrl, WorkstationInfoDTO workstationInfoDto)
        {
            StringUtils.EnsureTrailingChar(ref serverUrl, "/");
            var fullUri = serverUrl + REGISTER_REQUEST;

            HttpContent content = new StringContent(JsonSerializer.Serialize(workstationInfoDto), Encoding.UTF8, "application/json");

            // ConfigureHandler lets a registered endpoint pass despite certificate errors, but
            // only while the manager is enabled; otherwise only a certificate with no policy
            // errors is accepted.
            HttpClient client = new HttpClient(EndpointCertificateManager.ConfigureHandler(new HttpClientHandler()));
            var response = await client.PostAsync(fullUri, content);

            if (!response.IsSuccessStatusCode)
            {
                // A HesException from a parsed body with a non-Ok code propagates, because only
                // JsonException is caught here. For example, a 500 with a plain-text body is
                // skipped here and is not 400, so EnsureSuccessStatusCode below throws.
                try
                {
                    DeserializeAndThrowException(await response.Content.ReadAsStringAsync());
                }
                catch (JsonException) { } // If it's not a JSON HESResponse, ignore this exception (continue with original)
                // Reached when the body was not JSON or carried an Ok code.
                if (response.StatusCode == HttpStatusCode.BadRequest)
                    throw new ValvavanException(ValvavanErrorCode.HesAuthorizationApiUnavailable);
            }

            response.EnsureSuccessStatusCode();
        }

        public async Task<string> GetChallengeRequest(string serverUrl)
        {
            StringUtils.EnsureTrailingChar(ref serverUrl, "/");
            var fullUri = serverUrl + CHALLENGE_REQUEST;

            HttpClient client = new HttpClient(EndpointCertificateManager.ConfigureHandler(new HttpClientHandler()));
            var response = await client.GetAsync(fullUri);

            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadAsStringAsync();
                return result;
            }
            else
            {
                // Only the status code name is kept; the response body is not read.
                throw new ValvavanException(new Exception($"{response.StatusCode}"));
            }

        }

        public async Task<string> GetTokenRequest(string serverUrl, TokenCredentialsDTO tokenCredentialsDTO)
        {
            StringUtils.EnsureTrailingChar(ref serverUrl, "/");
            var fullUri = serverUrl + TOKEN_REQUEST;

            HttpContent content = new StringContent(JsonSerializer.Serialize(tokenCredentialsDTO), Encoding.UTF8, "application/json");

            HttpClient client = new HttpClient(EndpointCertificateManager.ConfigureHandler(new HttpClientHandler()));
            var response = await client.PostAsync(fullUri, content);

            // The body is read before the status check so it can be either returned or put into
            // the error message.
            var result = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
                return result;

            try
            {
                DeserializeAndThrowException(result);
            }
            catch (JsonException) { } // If it's not a JSON HESResponse, ignore this exception (continue with original)

            // Reached when the body is not JSON or its code is Ok despite the failure status.
            throw new HesException(ValvavanErrorCode.ThirdPartyException, $"{response.StatusCode}: {result}");
        }

        void DeserializeAndThrowException(string serializedHesResponse)
        {
            // Web defaults give camelCase, case-insensitive property matching.
            var apiResponse = JsonSerializer.Deserialize<HesResponse>(serializedHesResponse,
                new JsonSerializerOptions(JsonSerializerDefaults.Web));
            if (apiResponse.Code != ValvavanErrorCode.Ok)
            {
                throw new HesException(apiResponse.Code, apiResponse.Message);
            }
        }
    }
}
