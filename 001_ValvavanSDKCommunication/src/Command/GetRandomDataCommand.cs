/*
 * Requests 1 to 16384 random bytes, sending the count as an unreversed 16-bit value; the reply
 * must carry RANDOMDATA, and its data becomes RandomData.
 */
using System;
using Valvavan.SDK.Communication.Device.Exchange;

namespace Valvavan.SDK.Communication.Command
{
    internal class GetRandomDataCommandReply : ReplyBase
    {
        public GetRandomDataCommandReply(DirectCommandReply reply)
            : base(reply)
        {
            CheckCode(reply.Code, (int)FwCommand.RANDOMDATA);
            RandomData = reply.Data;
        }

        public byte[] RandomData { get; }
    }

    internal sealed class GetRandomDataCommand : DirectCommand
    {
        public GetRandomDataCommand(int rndDataLength)
            : base(FwCommand.GETRANDOMDATA)
        {
            // 16384 fits in UInt16, so the cast below never truncates an accepted length.
            if (rndDataLength < 1 || rndDataLength > 16384)
                throw new ArgumentOutOfRangeException(nameof(rndDataLength));

            PutValue((UInt16)rndDataLength, reverse: false);
        }
    }
}
