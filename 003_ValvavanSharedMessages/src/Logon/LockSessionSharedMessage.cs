/*
 * Message-bus payload that pairs a sender identifier with a lock request identifier. The
 * constructor throws ArgumentNullException for a null argument, checking senderId first.
 */
using System;
using Valvavan.MessageBus.Interfaces;

namespace Valvavan.SharedMessages.Logon
{
    public class LockSessionSharedMessage : ISharedMessage
    {
        public string SenderId { get; set; }
        /// <summary>
        /// LockResultSharedMessage has a property with the same name and type.
        /// </summary>
        public string LockRequestId { get; set; }

        public LockSessionSharedMessage(string senderId, string lockRequestId)
        {
            SenderId = senderId ?? throw new ArgumentNullException(nameof(senderId));
            LockRequestId = lockRequestId ?? throw new ArgumentNullException(nameof(lockRequestId));
        }
    }
}
