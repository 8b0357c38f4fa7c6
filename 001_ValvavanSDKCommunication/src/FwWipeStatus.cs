/*
 * Gives the wipe result byte: zero for success, then button cancel and timeout.
 */
namespace Valvavan.SDK.Communication
{
    public enum FwWipeStatus : byte
    {
        WIPE_OK = 0x00,
        WIPE_BUTTON_CANCEL = 0x01,
        WIPE_TIMEOUT = 0x02
    }
}
