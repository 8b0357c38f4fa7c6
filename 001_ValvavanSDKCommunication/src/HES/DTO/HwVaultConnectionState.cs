/*
 * Hardware vault connection phases. The explicit values fix each number, so reordering the members
 * leaves them unchanged.
 */
namespace Valvavan.SDK.Communication.HES.DTO
{
    public enum HwVaultConnectionState
    {
        Offline = 0,
        Initializing = 1,
        Finalizing = 2,
        Online = 3,
    }
}
