using System;
using Valvavan.SDK.Communication.Device.Exchange;

namespace Valvavan.SDK.Communication.Command
{
    /// <summary>
    /// Reply SUCCESS, no data. The wipe itself ends later with a wipe packet (FwControlCommand.WIPE, status FwWipeStatus at [3]).
    /// </summary>
    public sealed class WipeReply : ReplyBase
    {
        internal WipeReply(DirectCommandReply reply)
            : base(reply)
        {
            CheckCode(reply.Code, (int)FwCommand.SUCCESS);
        }
    }

    /// <summary>
    /// WIPE: [0..31] master key, zero-padded to 32 bytes.
    /// </summary>
    internal sealed class WipeCommand : DirectCommand
    {
        public WipeCommand(byte[] key)
            : base(FwCommand.WIPE)
        {
            byte[] _key = new byte[32];
            Array.Copy(key, 0, _key, 0, key.Length);

            PutValue(_key);
        }
    }
}
