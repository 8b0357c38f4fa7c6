using Valvavan.SDK.Communication.Device.Exchange;

namespace Valvavan.SDK.Communication.Command
{
    internal sealed class SqueezeReply : ReplyBase
    {
        public SqueezeReply(DirectCommandReply reply)
            : base(reply)
        {
            CheckCode(reply.Code, (int)FwCommand.SUCCESS);
        }
    }

    /// <summary>
    /// SQUEEZE (storage garbage collection): no data; reply SUCCESS, no data.
    /// </summary>
    internal sealed class SqueezeCommand : DirectCommand
    {
        public SqueezeCommand()
            : base(FwCommand.SQUEEZE)
        {
        }
    }
}
