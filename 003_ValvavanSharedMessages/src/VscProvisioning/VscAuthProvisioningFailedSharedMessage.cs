/*
 * Payload carrying only the sender identifier. Unlike the in-progress payloads, its constructor
 * throws ArgumentNullException when senderId is null.
 */
using System;
using Valvavan.MessageBus.Interfaces;

namespace Valvavan.SharedMessages.VscProvisioning
{
    public class VscAuthProvisioningFailedSharedMessage : ISharedMessage
    {
        public string SenderId { get; set; }

        public VscAuthProvisioningFailedSharedMessage(string senderId)
        {
            SenderId = senderId ?? throw new ArgumentNullException(nameof(senderId));
        }
    }
}
