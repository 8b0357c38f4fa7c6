namespace Valvavan.SDK.Communication.Command.Boot
{
    /// <summary>
    /// Packet, no reply: [0] BOOT_CMD_XFER, [1] page number within the block (0 to 63), [2..17] 16 bytes of image data.
    /// </summary>
    internal sealed class BootXferCommand : CommandBase
    {
        public BootXferCommand(byte n, byte[] data)
        {
            PutValue((byte)FwBootCommand.BOOT_CMD_XFER);
            PutValue(n);
            PutValue(data);
        }
    }
}
