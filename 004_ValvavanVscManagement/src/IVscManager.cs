/*
 * Contract for creating, deleting and listing virtual smartcards; create and delete return tasks,
 * while listing runs synchronously and returns a finished collection.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Valvavan.VscManagement
{
    public interface IVscManager
    {
        Task<CreateSmartcardOutput> CreateSmartcard(string vscName, byte[] adminKey, byte[] pin);

        Task<CreateSmartcardOutput> CreateSmartcard(string vscName, byte[] adminKey, byte[] pin, byte[] puk);

        Task<DeleteSmartcardOutput> DeleteSmartcard(string vscInstanceId);

        IEnumerable<IVirtualSmartcard> GetVscList();
    }
}
