/*
 * Gives 16-bit keys for config storage items; only UnlockAccountKey, value 1, exists.
 */
namespace Valvavan.SDK.Communication
{
    public enum StorageConfigItem: ushort
    {
        UnlockAccountKey = 1
        //Note that values may be set accordingly, if neccessary. Refer to StorageHelper.cs file for more information
    }
}
