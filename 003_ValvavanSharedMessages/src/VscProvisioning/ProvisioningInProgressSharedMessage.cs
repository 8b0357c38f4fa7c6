/*
 * Payload carrying just a sender identifier. The constructor stores it with no null check.
 */
using Valvavan.MessageBus.Interfaces;

namespace Valvavan.SharedMessages.VscProvisioning
{
    public class ProvisioningInProgressSharedMessage : ISharedMessage
    {
        public string SenderId { get; set; }

        public ProvisioningInProgressSharedMessage(string senderId)
        {
            SenderId = senderId;
        }
    }
}
