/*
 * Names three connection states: not connected, connected, or failed.
 */
namespace Valvavan.SDK.Communication
{
    public enum ConnectionState
    {
        NotConnected,
        Connected,
        Error
    }
}
