/*
 * Maintains a newline-separated list of unlock keys kept in the device's config storage. Add and
 * Remove work on the stored string and keep its entries unique, while GetKeys and
 * GetUnlockAccountsKeys turn the string into numbers.
 */
using Valvavan.SDK.Communication.Interfaces;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Valvavan.SDK.Communication.Utils
{
    public class UnlockAccountsKeysUtils
    {
        private const char SEPARATOR = '\n';

        public static async Task<ushort[]> GetUnlockAccountsKeys(IDeviceStorage storage)
        {
            string list = await storage.ReadStorageAsString((byte)StorageTable.Config, (ushort)StorageConfigItem.UnlockAccountKey);
            // A missing or empty stored value gives an empty array instead of a single 0 entry.
            if (string.IsNullOrEmpty(list))
                return Array.Empty<ushort>();
            return GetKeys(list);
        }

        public static string AddUnlockAccountKey(string oldUnlockAccountsKeysValue, string newKey)
        {
            if (string.IsNullOrEmpty(oldUnlockAccountsKeysValue))
                return newKey;

            var keys = oldUnlockAccountsKeysValue.Split(SEPARATOR);
            if (keys.Contains(newKey))
                return oldUnlockAccountsKeysValue;
            // Adding "3" to "1\n2" gives "1\n2\n3"; adding "2" returns the input unchanged.
            return $"{oldUnlockAccountsKeysValue}{SEPARATOR}{newKey}";
        }

        public static string RemoveUnlockAccountKey(string oldUnlockAccountsKeysValue, string key)
        {
            var keys = oldUnlockAccountsKeysValue.Split(SEPARATOR).Where(k => k != key.ToString()).ToArray();
            var result = string.Empty;
            // Rebuilding through AddUnlockAccountKey also drops duplicates: removing "2" from
            // "1\n2\n1\n3" gives "1\n3".
            foreach (var keyToAdd in keys) result = AddUnlockAccountKey(result, keyToAdd);
            return result;
        }

        public static ushort[] GetKeys(string unlockAccountsKeysValue)
        {
            var keys = unlockAccountsKeysValue.Split(SEPARATOR);
            var result = new System.Collections.Generic.List<ushort>();
            // Each entry maps to one element, so the result length always equals the entry count.
            foreach (var key in keys) result.Add(ConvertStringToUshort(key));
            return result.ToArray();
        }

        private static ushort ConvertStringToUshort(string value)
        {
            try
            {
                return Convert.ToUInt16(value);
            }
            catch (FormatException) { }
            catch (OverflowException) { }

            // Entries that are not numbers or that exceed 65535 become 0, so "1\nx\n70000" gives
            // [1, 0, 0].
            return 0;
        }
    }
}
