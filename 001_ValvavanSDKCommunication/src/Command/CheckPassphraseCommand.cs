/*
 * Builds the check-passphrase request: the given time as a 4-byte Unix timestamp in BitConverter's
 * byte order, then the key bytes exactly as given.
 */
using System;
using System.Security.Cryptography;
using Valvavan.SDK.Communication.Device.Exchange;
using Valvavan.SDK.Communication.Security;
using Valvavan.SDK.Communication.Utils;
using Valvavan.SDK.Communication.Security.Cryptolib_2;

namespace Valvavan.SDK.Communication.Command
{
    public class CheckPassphraseReply : ReplyBase
    {
        internal CheckPassphraseReply(DirectCommandReply reply)
            : base(reply)
        {
        }
    }

    internal sealed class CheckPassphraseCommand : DirectCommand
    {
        public CheckPassphraseCommand(DateTime ctime, byte[] key)
            : base(FwCommand.CHECKPASSPHRASE)
        {
            // Casting to int keeps the timestamp at 4 bytes; BitConverter uses the host's byte
            // order, little-endian on common platforms.
            byte[] unixCtime = BitConverter.GetBytes((int)ConvertUtils.ConvertToUnixTime(ctime));
            PutValue(unixCtime);
            PutValue(key);
        }
    }
}
