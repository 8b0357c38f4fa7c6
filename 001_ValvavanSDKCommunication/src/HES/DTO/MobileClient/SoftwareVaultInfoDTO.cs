namespace Valvavan.SDK.Communication.HES.DTO.MobileClient
{
    public class SoftwareVaultInfoDTO
    {
    }
}
