namespace Valvavan.SDK.Communication.Command.Boot
{
    /// <summary>
    /// Packet, no reply: [0] BOOT_CMD_DISCONNECT. The bootloader leaves boot mode and restarts the device.
    /// </summary>
    internal sealed class BootDisconnectCommand : CommandBase
    {
        public BootDisconnectCommand()
        {
            PutValue((byte)FwBootCommand.BOOT_CMD_DISCONNECT);
        }
    }
}
