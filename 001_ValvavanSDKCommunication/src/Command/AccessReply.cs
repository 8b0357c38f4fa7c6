/*
 * Reply to the ACCESS command; it adds nothing to the ReplyBase built from the raw reply.
 */
using Valvavan.SDK.Communication.Device.Exchange;

namespace Valvavan.SDK.Communication.Command
{
    public sealed class AccessReply : ReplyBase
    {
        internal AccessReply(DirectCommandReply reply)
            : base(reply)
        {
        }
    }
}
