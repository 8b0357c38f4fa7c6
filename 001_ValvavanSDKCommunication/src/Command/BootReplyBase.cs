/*
 * Keeps the raw boot reply bytes and passes the status at index 1 to
 * ValvavanException.ThrowBootError when it differs from BOOT_STATUS_OK.
 */
namespace Valvavan.SDK.Communication.Command
{
    internal abstract class BootReplyBase
    {
        public byte[] Result { get; }

        public BootReplyBase(byte[] data)
        {
            Result = data;
            if (data[1] != (byte)FwBootCommandStatus.BOOT_STATUS_OK)
            {
                ValvavanException.ThrowBootError(data[1]);
            }
        }
    }
}
