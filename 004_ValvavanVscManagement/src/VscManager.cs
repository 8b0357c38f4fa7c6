using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace Valvavan.VscManagement
{
    public sealed class VscManager : IVscManager
    {
        /// <summary>
        /// Creates virtual smartcard
        /// </summary>
        /// <param name="vscName">Card name (null = autogenerate)</param>
        /// <param name="adminKey">24-byte admin key</param>
        /// <param name="pin">8-byte user PIN</param>
        /// <param name="puk">8-byte user PUK</param>
        public Task<CreateSmartcardOutput> CreateSmartcard(string vscName, byte[] adminKey, byte[] pin, byte[] puk)
        {
            return Task.Run(() =>
            {
                var vscInstanceId = new StringBuilder(32);
                var reboot = false;
                var adminKeySize = 24;

                int result = UnmanagedScmWrapper.CreateSmartcard(vscName, adminKey, adminKeySize, puk,
                    puk != null ? puk.Length : 0, pin, pin.Length, vscInstanceId, ref reboot);

                if (result < 0)
                    throw new COMException($"Failed to create virtual smartcard. Error code: 0x{result:X8}", result);

                return new CreateSmartcardOutput(vscInstanceId.ToString(), vscName, reboot);
            });
        }

        /// <summary>
        /// Creates virtual smartcard
        /// </summary>
        /// <param name="vscName">Card name (null = autogenerate)</param>
        /// <param name="adminKey">24-byte admin key</param>
        /// <param name="pin">8-byte user PIN</param>
        public Task<CreateSmartcardOutput> CreateSmartcard(string vscName, byte[] adminKey, byte[] pin)
        {
            return CreateSmartcard(vscName, adminKey, pin, null /*no PUK*/);
        }

        /// <summary>
        /// Deletes virtual smartcard
        /// </summary>
        /// <param name="vscInstanceId">Instance ID of virtual smartcard</param>
        public Task<DeleteSmartcardOutput> DeleteSmartcard(string vscInstanceId)
        {
            return Task.Run(() =>
            {
                bool reboot = false;

                int result = UnmanagedScmWrapper.DeleteSmartcard(vscInstanceId, ref reboot);

                if (result < 0)
                    throw new COMException($"Failed to delete virtual smartcard. Error code: 0x{result:X8}", result);

                return new DeleteSmartcardOutput(reboot);
            });
        }

        /// <summary>
        /// Gets list of connected virtual smartcards
        /// </summary>
        /// <returns>List of connected virtual smartcards</returns>
        public IEnumerable<IVirtualSmartcard> GetVscList()
        {
            var list = new List<IVirtualSmartcard>();

            // Get list of all smart card readers
            var candidates = WmiHelpers.WmiGetScReaderList();
            foreach (var candidate in candidates)
            {
                try
                {
                    var candidateProperties = WmiHelpers.PDCToDictionary(candidate.Properties);
                    string name = candidateProperties["Name"] as string;
                    string deviceId = candidateProperties["DeviceID"] as string;
                    string description = candidateProperties["Description"] as string;
                    string manufacturer = candidateProperties["Manufacturer"] as string;
                    bool? present = candidateProperties["Present"] as bool?;

                    if (present.HasValue && present.Value &&
                        description.StartsWith("Microsoft Virtual Smart Card") &&
                        manufacturer == "Microsoft" &&
                        !string.IsNullOrWhiteSpace(name) &&
                        !string.IsNullOrWhiteSpace(deviceId))
                    {
                        var vsc = new VirtualSmartcard(name, deviceId);
                        list.Add(vsc);
                    }
                }
                catch (Exception)
                {
                    // do nothing
                }
            }

            return list;
        }
    }
}
