using System;
using Valvavan.SDK.Communication.Device.Exchange;

namespace Valvavan.SDK.Communication.Command
{
    /// <summary>
    /// Reply SUCCESS, no data.
    /// </summary>
    public sealed class UnlockReply : ReplyBase
    {
        internal UnlockReply(DirectCommandReply reply)
            : base(reply)
        {
            CheckCode(reply.Code, (int)FwCommand.SUCCESS);
        }
    }

    /// <summary>
    /// UNLOCK: [0..31] master key, zero-padded to 32 bytes.
    /// </summary>
    internal sealed class UnlockCommand : DirectCommand
    {
        public UnlockCommand(byte[] key)
            : base(FwCommand.UNLOCK)
        {
            byte[] _key = new byte[32];
            Array.Copy(key, 0, _key, 0, key.Length);

            PutValue(_key);
        }
    }
}
