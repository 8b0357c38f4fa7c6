namespace Valvavan.SDK.Communication.HES.DTO
{
    public class HwVaultInfoFromHesDTO
    {
    }
}
