/*
 * Gives channel numbers for the main, UI and HES channels as one byte.
 */
namespace Valvavan.SDK.Communication
{
    public enum DefaultDeviceChannel : byte
    {
        Main = 1,
        UI = 2,
        HES = 4
    }
}
