/*
 * Sends the clear-log command with no payload; the reply is accepted only when its code equals
 * SUCCESS, else WrongReplyData is thrown.
 */
using Valvavan.SDK.Communication.Device.Exchange;

namespace Valvavan.SDK.Communication.Command
{
    internal sealed class ClearLogReply : ReplyBase
    {
        public ClearLogReply(DirectCommandReply reply)
            : base(reply)
        {
            CheckCode(reply.Code, (int)FwCommand.SUCCESS);
        }
    }

    internal sealed class ClearLogCommand : DirectCommand
    {
        public ClearLogCommand()
            : base(FwCommand.CLEARLOG)
        {
        }
    }
}
