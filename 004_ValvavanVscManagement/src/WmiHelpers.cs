/*
 * Queries WMI for smartcard-reader devices and flattens each one's properties into a name-keyed
 * dictionary, which VscManager.GetVscList reads to pick out virtual cards.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace Valvavan.VscManagement
{
    internal static class WmiHelpers
    {
        public static List<ManagementObject> WmiGetScReaderList()
        {
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE ClassGuid = '{50dd5230-ba8a-11d1-bf5d-0000f805f530}'"))
            using (var collection = searcher.Get())
            {
                // The list is built before the collection is disposed, so the returned objects are
                // still readable.
                return collection.OfType<ManagementObject>().ToList();
            }
        }

        public static Dictionary<string, object> PDCToDictionary(PropertyDataCollection properties)
        {
            var dataDic = new Dictionary<string, object>();

            foreach (var data in properties)
            {
                // Assigning through the indexer keeps the last value if a name repeats, rather
                // than throwing.
                dataDic[data.Name] = data.Value;
            }

            return dataDic;
        }
    }
}
