/*
 * Names hub connection states, including refusals when the workstation is unapproved or
 * unauthorized.
 */
namespace Valvavan.SDK.Communication.HES.Client
{
    public enum HesConnectionState
    {
        Disconnected,
        Connected,
        Closed,
        Error,
        NotApproved,
        NotAuthorized
    }
}
