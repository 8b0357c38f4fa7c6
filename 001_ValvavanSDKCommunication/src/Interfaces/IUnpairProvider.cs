/*
 * One async operation that unpairs whatever the string id names.
 */
using System.Threading.Tasks;

namespace Valvavan.SDK.Communication.Interfaces
{
    public interface IUnpairProvider
    {
        Task UnpairAsync(string id);
    }
}
