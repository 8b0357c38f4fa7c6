/*
 * Payload carrying only a sender identifier. The constructor stores senderId without a null check.
 */
using Valvavan.MessageBus.Interfaces;

namespace Valvavan.SharedMessages.VscProvisioning
{
    public class OfflineAuthDataUpdateInProgressSharedMessage : ISharedMessage
    {
        public string SenderId { get; set; }

        public OfflineAuthDataUpdateInProgressSharedMessage(string senderId)
        {
            SenderId = senderId;
        }
    }
}
