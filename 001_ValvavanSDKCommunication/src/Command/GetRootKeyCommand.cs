/*
 * Sends the get-root-key command with no payload; the reply is checked only for the ROOTKEY code,
 * and none of its data is kept.
 */
using Valvavan.SDK.Communication.Device.Exchange;

namespace Valvavan.SDK.Communication.Command
{
    internal class GetRootKeyReply : ReplyBase
    {
        public GetRootKeyReply(DirectCommandReply reply)
            : base(reply)
        {
            CheckCode(reply.Code, (int)FwCommand.ROOTKEY);
        }
    }

    internal sealed class GetRootKeyCommand : DirectCommand
    {
        public GetRootKeyCommand()
            : base(FwCommand.GETROOTKEY)
        {
        }
    }
}
