using Valvavan.SDK.Communication.Device.Exchange;

namespace Valvavan.SDK.Communication.Command
{
    internal sealed class SwitchToBootReply : ReplyBase
    {
        public SwitchToBootReply(DirectCommandReply reply)
            : base(reply)
        {
            CheckCode(reply.Code, (int)FwCommand.SUCCESS);
        }
    }

    /// <summary>
    /// BOOT: no data; reply SUCCESS, no data, after which the device restarts into its bootloader.
    /// </summary>
    internal sealed class SwitchToBootCommand : DirectCommand
    {
        public SwitchToBootCommand()
            : base(FwCommand.BOOT)
        {
        }
    }
}
