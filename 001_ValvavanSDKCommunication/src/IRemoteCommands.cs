/*
 * Sends commands to a remote device asynchronously, with separate entry points for regular
 * commands and control commands.
 */
using Valvavan.SDK.Communication.Device.Exchange;
using Valvavan.SDK.Communication.Remote;
using System.Threading.Tasks;

namespace Valvavan.SDK.Communication
{
    public interface IRemoteCommands
    {
        Task SendRemoteCommand(RemoteCommand command);
        Task SendControlRemoteCommand(ControlCommand command);
    }
}
