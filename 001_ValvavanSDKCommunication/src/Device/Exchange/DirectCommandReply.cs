/*
 * A reply from a command exchange, holding the result code, channel and data of a Cryptolib2
 * PacketProcessingResult. It can only be built from such a result, because the three-value
 * constructor is private.
 */
using Valvavan.SDK.Communication.Security.Cryptolib_2;

namespace Valvavan.SDK.Communication.Device.Exchange
{
    internal class DirectCommandReply
    {
        DirectCommandReply(int code, int channel, byte[] data)
        {
            Code = code;
            Channel = channel;
            Data = data;
        }

        public DirectCommandReply(PacketProcessingResult prs) : this(prs.Code, prs.Channel, prs.Data) { }

        public int Code { get; }

        public int Channel { get; }

        public byte[] Data { get; }
    }
}
