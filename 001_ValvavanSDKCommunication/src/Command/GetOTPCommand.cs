/*
 * Requests a one-time password for a table and key, each sent as a reversed 16-bit value. The
 * reply must carry the OTP code, and its data is returned unchanged as Otp.
 */
using System;
using Valvavan.SDK.Communication.Device.Exchange;
using Valvavan.SDK.Communication.Utils;

namespace Valvavan.SDK.Communication.Command
{
    public class GetOtpReply : ReplyBase
    {
        public byte[] Otp { get; }

        internal GetOtpReply(DirectCommandReply reply)
            : base(reply)
        {
            CheckCode(reply.Code, (int)FwCommand.OTP);

            Otp = reply.Data;
        }
    }

    internal sealed class GetOtpCommand : DirectCommand
    {
        public GetOtpCommand(int table, int key)
            : base(FwCommand.GETOTP)
        {
            // The casts drop high bits, so table 0x10005 is sent as 5.
            PutValue((UInt16)table, reverse: true);
            PutValue((UInt16)key, reverse: true);
        }
    }
}
