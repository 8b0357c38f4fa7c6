/*
 * Sends arbitrary payload bytes with the PING command; the reply must carry PINGREPLY, and its
 * data is decoded as UTF-8 text into Data.
 */
using System.Text;
using Valvavan.SDK.Communication.Device.Exchange;

namespace Valvavan.SDK.Communication.Command
{
    public sealed class PingReply : ReplyBase
    {
        internal PingReply(DirectCommandReply reply)
            : base(reply)
        {
            CheckCode(reply.Code, (int)FwCommand.PINGREPLY);

            Data = Encoding.UTF8.GetString(reply.Data);
        }

        public string Data { get; }
    }

    internal sealed class PingCommand : DirectCommand
    {
        public PingCommand(byte[] payload)
            : base(FwCommand.PING)
        {
            PutValue(payload);
        }
    }
}
