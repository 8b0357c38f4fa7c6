/*
 * Saves and returns a single unlock token string; no key is passed, so there is one slot.
 */
namespace Valvavan.SDK.Communication.Interfaces
{
    public interface IUnlockTokenProvider
    {
        void SaveUnlockToken(string token);
        string GetUnlockToken();
    }
}
