/*
 * Hub calls made by a mobile client. Each returns a HesResponse, and the passwordless settings
 * call returns the typed HesResponse<T> carrying WorkstationPasswordlessLogonSettingsDTO. The
 * software vault calls take DTOs rather than loose strings.
 */
using Valvavan.SDK.Communication.HES.Client;
using Valvavan.SDK.Communication.HES.DTO;
using Valvavan.SDK.Communication.HES.DTO.MobileClient;
using System.Threading.Tasks;

namespace Valvavan.SDK.Communication.HES.MobileClient.API
{
    public interface IMobileHub
    {
        Task<HesResponse> SendMessage(string recipientId, object message);
        Task<HesResponse<WorkstationPasswordlessLogonSettingsDTO>> GetWorkstationPasswordlessLogonSettings(string domainName);
        Task<HesResponse> SoftwareVaultAuth(SoftwareVaultAuthDTO dto);
        Task<HesResponse> UpdateSoftwareVaultInfo(SoftwareVaultInfoDTO dto);
    }
}
