/*
 * Payload carrying just a sender identifier. The constructor stores it with no null check.
 */
using Valvavan.MessageBus.Interfaces;

namespace Valvavan.SharedMessages.VscProvisioning
{
    public class RenewInProgressSharedMessage : ISharedMessage
    {
        public string SenderId { get; set; }

        public RenewInProgressSharedMessage(string senderId)
        {
            SenderId = senderId;
        }
    }
}
