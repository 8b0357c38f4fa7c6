/*
 * Holds tokens per server address: it updates authorization for an address and returns that
 * address's token string, while Revoke takes no address.
 */
using System.Threading.Tasks;

namespace Valvavan.SDK.Communication.HES.Client.Authentication
{
    public interface IAuthTokenProvider
    {
        Task UpdateAuthorization(string serverAddress);
        Task<string> GetToken(string serverAddress);
        void Revoke();
    }
}
