/*
 * Sealed reply pairing a renew request identifier with a Renewed flag. Neither value is validated,
 * so a null identifier is accepted.
 */
using Valvavan.MessageBus.Interfaces;

namespace Valvavan.SharedMessages.VscProvisioning
{
    public sealed class RenewVscAuthReplySharedMessage : ISharedMessage
    {
        public string RenewRequestId { get; set; }
        public bool Renewed { get; set; }

        public RenewVscAuthReplySharedMessage(string renewRequestId, bool renewed)
        {
            RenewRequestId = renewRequestId;
            Renewed = renewed;
        }
    }
}
