/*
 * Exposes the current and the previous session info as read-only properties.
 */
namespace Valvavan.SDK.Communication.Workstation
{
    public interface ISessionInfoProvider
    {
        SessionInfo CurrentSession { get; }
        SessionInfo PreviousSession { get; }
    }
}
