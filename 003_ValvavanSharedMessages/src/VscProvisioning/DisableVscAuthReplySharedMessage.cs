/*
 * Payload naming a sender and a VSC by VscName. The constructor throws ArgumentNullException if
 * either argument is null, checking senderId before vscName.
 */
using Valvavan.MessageBus.Interfaces;
using System;

namespace Valvavan.SharedMessages.VscProvisioning
{
    public class DisableVscAuthReplySharedMessage : ISharedMessage
    {
        public string SenderId { get; set; }
        public string VscName { get; set; }

        public DisableVscAuthReplySharedMessage(string senderId, string vscName)
        {
            SenderId = senderId ?? throw new ArgumentNullException(nameof(senderId));
            VscName = vscName ?? throw new ArgumentNullException(nameof(vscName));
        }
    }
}
