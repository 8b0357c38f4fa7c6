namespace Valvavan.SDK.Communication.HES.DTO
{
    /// <summary>
    /// Proximity unlock settings of one vault, identified by its MAC address.
    /// </summary>
    public class DeviceProximitySettings
    {
        public string Mac { get; set; }

        public static DeviceProximitySettings ConvertFromDTO(DeviceProximitySettingsDTO dto)
        {
            return new DeviceProximitySettings
            {
                Mac = dto.Mac
            };
        }
    }
}
