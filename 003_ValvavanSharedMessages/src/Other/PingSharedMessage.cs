/*
 * Sealed ping payload holding a sender identifier and a ping identifier, both null-checked in the
 * constructor. PingReplySharedMessage has a PingId property with the same name and type.
 */
using Valvavan.MessageBus.Interfaces;
using System;

namespace Valvavan.SharedMessages.Other
{
    public sealed class PingSharedMessage : ISharedMessage
    {
        public string SenderId { get; set; }
        public string PingId { get; set; }

        public PingSharedMessage(string senderId, string pingId)
        {
            SenderId = senderId ?? throw new ArgumentNullException(nameof(senderId));
            PingId = pingId ?? throw new ArgumentNullException(nameof(pingId));
        }
    }
}
