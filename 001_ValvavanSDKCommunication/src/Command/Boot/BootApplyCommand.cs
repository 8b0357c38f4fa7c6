namespace Valvavan.SDK.Communication.Command.Boot
{
    /// <summary>
    /// Reply packet: [0] BOOT_CMD_APPLY echoed, [1] status (FwBootCommandStatus, 0xA5 OK; BootReplyBase throws on any other).
    /// </summary>
    internal sealed class BootApplyReply : BootReplyBase
    {
        public BootApplyReply(byte[] data)
            : base(data)
        {
            if (data[0] != (byte)FwBootCommand.BOOT_CMD_APPLY)
                throw new ValvavanException(ValvavanErrorCode.WrongReplyData);
        }
    }

    /// <summary>
    /// Packet: [0] BOOT_CMD_APPLY, [1..2] number of committed blocks, uint16 little-endian. Sent after the
    /// 128-byte signature that follows the last block (eight BootXfer pages).
    /// </summary>
    internal sealed class BootApplyCommand : CommandBase
    {
        public BootApplyCommand(ushort blockCount)
        {
            PutValue((byte)FwBootCommand.BOOT_CMD_APPLY);
            PutValue(blockCount, reverse: false);
        }
    }
}
