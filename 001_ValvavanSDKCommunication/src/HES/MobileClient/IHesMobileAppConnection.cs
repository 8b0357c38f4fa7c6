/*
 * Mobile app link to HES. Where IMobileHub takes DTOs and wraps results in HesResponse, this takes
 * plain strings and returns the settings DTO directly.
 */
using Valvavan.SDK.Communication.HES.DTO;
using System.Threading.Tasks;

namespace Valvavan.SDK.Communication.HES.MobileClient
{
    public interface IHesMobileAppConnection
    {
        Task SendMessage(string recipientId, object msg);
        Task<WorkstationPasswordlessLogonSettingsDTO> GetPasswordlessLogonSettings(string fullDomain);
        Task SoftwareVaultAuth(string sessionId, string swVaultId, string userId);
        Task UpdateSoftwareVaultInfo(string id, string model, string clientAppVersion, string OS);
    }
}
