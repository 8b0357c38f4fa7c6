/*
 * Builds the change-password request from old and new passwords of exactly 32 bytes each, sent as
 * a length byte then the bytes, 66 bytes in all.
 */
using System;
using Valvavan.SDK.Communication.Device.Exchange;

namespace Valvavan.SDK.Communication.Command
{
    internal sealed class ChangePassReply : ReplyBase
    {
        public ChangePassReply(DirectCommandReply reply)
            : base(reply)
        {
        }
    }

    internal sealed class ChangePassCommand : DirectCommand
    {
        public ChangePassCommand(byte[] oldPass, byte[] newPass)
            : base(FwCommand.CHANGEPASS)
        {
            if ((oldPass.Length != 32) || (newPass.Length != 32))
                throw new ArgumentException();

            // The length byte is always 32, since the check above rejects every other size.
            PutValue((byte)oldPass.Length);

            PutValue(oldPass);
            PutValue((byte)newPass.Length);
            PutValue(newPass);
        }
    }
}
