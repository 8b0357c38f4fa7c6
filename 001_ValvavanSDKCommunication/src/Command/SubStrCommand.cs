/*
 * Builds a substring search for code DS_SUBSTR + tableNo: key, maximum count and offset as
 * reversed 16-bit values, then the search string's length and bytes.
 */
using System.Text;
using Valvavan.SDK.Communication.Device.Exchange;

namespace Valvavan.SDK.Communication.Command
{
    internal sealed class SubStrCommand : DirectCommand
    {
        public SubStrCommand(byte tableNo, ushort key, ushort maxCount, ushort offset, string substr)
            : base(FwCommand.DS_SUBSTR + tableNo)
        {
            PutValue(key, true);
            PutValue(maxCount, true);
            PutValue(offset, true);

            // The length counts UTF-8 bytes, not characters, so "é" adds 2.
            byte[] substrBytes = Encoding.UTF8.GetBytes(substr);
            PutValue((ushort)substrBytes.Length, true);
            PutValue(substrBytes);
        }
    }
}
