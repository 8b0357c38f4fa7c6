/*
 * Builds an enumerate request for code DS_ENUM + tableNo, carrying a start key and a maximum count
 * as reversed 16-bit values.
 */
using Valvavan.SDK.Communication.Device.Exchange;

namespace Valvavan.SDK.Communication.Command
{
    internal sealed class EnumStorageCommand : DirectCommand
    {
        public EnumStorageCommand(byte tableNo, ushort key, ushort maxCount)
            : base(FwCommand.DS_ENUM + tableNo)
        {
            PutValue(key, true);
            PutValue(maxCount, true);
        }
    }
}
