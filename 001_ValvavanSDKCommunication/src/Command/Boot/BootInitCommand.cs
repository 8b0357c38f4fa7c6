namespace Valvavan.SDK.Communication.Command.Boot
{
    /// <summary>
    /// Reply packet: [0] BOOT_CMD_INIT echoed, [1] status (FwBootCommandStatus, 0xA5 OK; BootReplyBase throws on any other).
    /// </summary>
    internal sealed class BootInitReply : BootReplyBase
    {
        public BootInitReply(byte[] data)
            : base(data)
        {
            if (data[0] != (byte)FwBootCommand.BOOT_CMD_INIT)
                throw new ValvavanException(ValvavanErrorCode.WrongReplyData);
        }
    }

    /// <summary>
    /// Packet: [0] BOOT_CMD_INIT, [1..16] the image's 16-byte IV.
    /// </summary>
    internal sealed class BootInitCommand : CommandBase
    {
        public BootInitCommand(byte[] iv)
        {
            PutValue((byte)FwBootCommand.BOOT_CMD_INIT);
            PutValue(iv);
        }
    }
}
