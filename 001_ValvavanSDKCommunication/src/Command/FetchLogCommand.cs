/*
 * Sends the fetch-log command with an empty payload; the reply must carry the FETCHLOG code, and
 * its data bytes are exposed unparsed as Data.
 */
using Valvavan.SDK.Communication.Device.Exchange;

namespace Valvavan.SDK.Communication.Command
{
    internal sealed class FetchLogReply : ReplyBase
    {
        public FetchLogReply(DirectCommandReply reply)
            : base(reply)
        {
            CheckCode(reply.Code, (int)FwCommand.FETCHLOG);
            Data = reply.Data;
        }

        public byte[] Data { get; }
    }

    internal sealed class FetchLogCommand : DirectCommand
    {
        public FetchLogCommand()
            : base(FwCommand.FETCHLOG)
        {
        }
    }
}
