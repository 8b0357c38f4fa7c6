namespace Valvavan.SDK.Communication.Command.Boot
{
    /// <summary>
    /// Reply packet: [0] BOOT_CMD_ERASE echoed, [1] status (FwBootCommandStatus, 0xA5 OK; BootReplyBase throws on any other).
    /// </summary>
    internal sealed class BootEraseReply : BootReplyBase
    {
        public BootEraseReply(byte[] data)
            : base(data)
        {
            if (data[0] != (byte)FwBootCommand.BOOT_CMD_ERASE)
                throw new ValvavanException(ValvavanErrorCode.WrongReplyData);
        }
    }

    /// <summary>
    /// Packet: [0] BOOT_CMD_ERASE, [1..2] number of 4 KiB pages to erase, uint16 little-endian.
    /// </summary>
    internal sealed class BootEraseCommand : CommandBase
    {
        public BootEraseCommand(ushort size)
        {
            PutValue((byte)FwBootCommand.BOOT_CMD_ERASE);
            PutValue(size, reverse: false);
        }
    }
}
