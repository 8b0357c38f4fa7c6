namespace Valvavan.SDK.Communication.HES.DTO
{
    public class DeviceProximitySettingsDTO
    {
        public string Mac { get; set; }
    }
}
