/*
 * Holds the property key string for a hardware vault's connection state.
 */
namespace Valvavan.SDK.Communication.Device
{
    public static class CustomProperties
    {
        public const string HW_CONNECTION_STATE_PROP = "HDZ_HardwareVaultConnectionState";
    }
}
