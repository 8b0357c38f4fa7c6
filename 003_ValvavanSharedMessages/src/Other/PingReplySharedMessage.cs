/*
 * Sealed reply carrying a ping identifier. The constructor throws ArgumentNullException on null,
 * so construction fails without one.
 */
using Valvavan.MessageBus.Interfaces;
using System;

namespace Valvavan.SharedMessages.Other
{
    public sealed class PingReplySharedMessage : ISharedMessage
    {
        public string PingId { get; set; }

        public PingReplySharedMessage(string pingId)
        {
            PingId = pingId ?? throw new ArgumentNullException(nameof(pingId));
        }
    }
}
