/*
 * Sends the confirm command with a 16-bit timeout in seconds, written in host byte order without
 * reversal; the reply gets only the base class checks.
 */
using System;
using Valvavan.SDK.Communication.Device.Exchange;

namespace Valvavan.SDK.Communication.Command
{
    internal class ConfirmReply : ReplyBase
    {
        public ConfirmReply(DirectCommandReply reply)
            : base(reply)
        {
        }
    }

    internal sealed class ConfirmCommand : DirectCommand
    {
        public ConfirmCommand(UInt16 timeoutSec)
            : base(FwCommand.CONFIRM)
        {
            PutValue(timeoutSec, reverse: false);
        }
    }
}
