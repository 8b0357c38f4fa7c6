/*
 * Sets the device clock: the time becomes a Unix timestamp cast to int and written as 4 bytes in
 * host order, and the reply must carry SUCCESS.
 */
using System;
using Valvavan.SDK.Communication.Device.Exchange;
using Valvavan.SDK.Communication.Utils;

namespace Valvavan.SDK.Communication.Command
{
    internal sealed class SetDateTimeReply : ReplyBase
    {
        public SetDateTimeReply(DirectCommandReply reply)
            : base(reply)
        {
            CheckCode(reply.Code, (int)FwCommand.SUCCESS);
        }
    }

    internal class SetDateTimeCommand : DirectCommand
    {
        public SetDateTimeCommand(DateTime ctime)
            : base(FwCommand.SETDATETIME)
        {
            byte[] unixCtime = BitConverter.GetBytes((int)ctime.ConvertToUnixTime());
            PutValue(unixCtime);
        }
    }
}
