/*
 * Saves an untyped cache tagged with a byte storage counter, validates a counter, and returns the
 * cache as object.
 */
namespace Valvavan.SDK.Communication.PasswordManager
{
    public interface IPasswordManagerCache
    {
        void SaveCache(object cache, byte storageUpdateCounter);
        bool ValidateCache(byte storageUpdateCounter);
        object GetCache();
    }
}
