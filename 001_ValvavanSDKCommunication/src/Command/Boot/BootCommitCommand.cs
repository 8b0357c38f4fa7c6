namespace Valvavan.SDK.Communication.Command.Boot
{
    /// <summary>
    /// Reply packet: [0] BOOT_CMD_COMMIT echoed, [1] status (FwBootCommandStatus, 0xA5 OK; BootReplyBase throws on any other).
    /// </summary>
    internal sealed class BootCommitReply : BootReplyBase
    {
        public BootCommitReply(byte[] data)
            : base(data)
        {
            if (data[0] != (byte)FwBootCommand.BOOT_CMD_COMMIT)
                throw new ValvavanException(ValvavanErrorCode.WrongReplyData);
        }
    }

    /// <summary>
    /// Packet: [0] BOOT_CMD_COMMIT, [1..2] block number, [3..4] CRC-16 (CCITT, init 0xFFFF) of the block's 1024 bytes
    /// sent since the last commit; both uint16 little-endian. A wrong CRC gives status BOOT_STATUS_CRC_ERROR.
    /// </summary>
    internal sealed class BootCommitCommand : CommandBase
    {
        public BootCommitCommand(ushort blockNo, ushort crc)
        {
            PutValue((byte)FwBootCommand.BOOT_CMD_COMMIT);
            PutValue(blockNo, reverse: false);
            PutValue(crc, reverse: false);
        }
    }
}
