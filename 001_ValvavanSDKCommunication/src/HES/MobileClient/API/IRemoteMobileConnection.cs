/*
 * Calls into a mobile peer: deliver an untyped message, or interrupt the connection.
 */
using System.Threading.Tasks;

namespace Valvavan.SDK.Communication.HES.MobileClient.API
{
    public interface IRemoteMobileConnection
    {
        Task ReceiveMessage(object msg);
        Task InterruptConnection();
    }
}
