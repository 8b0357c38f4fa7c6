/*
 * Sends the GETINFO command with an empty payload.
 */
using Valvavan.SDK.Communication.Device.Exchange;

namespace Valvavan.SDK.Communication.Command
{
    internal class DeviceInfoCommand : DirectCommand
    {
        public DeviceInfoCommand()
            : base(FwCommand.GETINFO)
        {
        }
    }
}
