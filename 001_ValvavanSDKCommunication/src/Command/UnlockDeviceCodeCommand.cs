using System;
using Valvavan.SDK.Communication.Device.Exchange;

namespace Valvavan.SDK.Communication.Command
{
    /// <summary>
    /// Reply SUCCESS, no data.
    /// </summary>
    public sealed class UnlockDeviceCodeReply : ReplyBase
    {
        internal UnlockDeviceCodeReply(DirectCommandReply reply)
            : base(reply)
        {
            CheckCode(reply.Code, (int)FwCommand.SUCCESS);
        }
    }

    /// <summary>
    /// UNLOCKDEVICECODE: [0..7] code (6 to 8 bytes, zero-padded to 8), as LockDeviceCodeCommand sets it.
    /// </summary>
    internal sealed class UnlockDeviceCodeCommand : DirectCommand
    {
        public UnlockDeviceCodeCommand(byte[] code)
            : base(FwCommand.UNLOCKDEVICECODE)
        {
            if ((code.Length < 6) || (code.Length > 8))
                throw new ArgumentException("UnlockDeviceCode parameters error");

            byte[] _code = new byte[8];
            Array.Copy(code, 0, _code, 0, code.Length);

            PutValue(_code);
        }
    }
}
