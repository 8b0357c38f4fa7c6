/*
 * Sends the logout command with no payload; the reply must carry SUCCESS, else WrongReplyData is
 * thrown.
 */
using Valvavan.SDK.Communication.Device.Exchange;

namespace Valvavan.SDK.Communication.Command
{
    internal sealed class LogoutReply : ReplyBase
    {
        public LogoutReply(DirectCommandReply reply)
            : base(reply)
        {
            CheckCode(reply.Code, (int)FwCommand.SUCCESS);
        }
    }

    internal sealed class LogoutCommand : DirectCommand
    {
        public LogoutCommand()
            : base(FwCommand.LOGOUT)
        {
        }
    }
}
