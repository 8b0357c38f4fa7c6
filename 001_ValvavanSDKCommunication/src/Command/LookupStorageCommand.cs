/*
 * Builds a lookup request for code DS_LOOKUP + tableNo: key, maximum count, offset and data length
 * as reversed 16-bit values, then the data bytes.
 */
using Valvavan.SDK.Communication.Device.Exchange;

namespace Valvavan.SDK.Communication.Command
{
    internal class LookupStorageCommand : DirectCommand
    {
        public LookupStorageCommand(byte tableNo, ushort key, ushort maxCount, ushort ofset, byte[] data)
            : base(FwCommand.DS_LOOKUP + tableNo)
        {
            PutValue(key, true);
            PutValue(maxCount, true);
            PutValue(ofset, true);
            PutValue((ushort)data.Length, true);
            PutValue(data);
        }
    }
}
