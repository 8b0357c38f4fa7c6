/*
 * A command payload tagged with a firmware command code. CommandSender passes it to Cryptolib2
 * along with the bytes built up through CommandBase.
 */
using Valvavan.SDK.Communication.Command;

namespace Valvavan.SDK.Communication.Device.Exchange
{
    internal class DirectCommand : CommandBase
    {
        public DirectCommand(int code)
        {
            Code = code;
        }

        public DirectCommand(FwCommand code)
            : this((int)code) { }

        public int Code { get; }
    }
}
