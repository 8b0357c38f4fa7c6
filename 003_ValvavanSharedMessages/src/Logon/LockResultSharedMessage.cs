/*
 * Carries the identifier of a lock request as a message-bus payload. The constructor throws
 * ArgumentNullException on a null identifier but accepts an empty one.
 */
using Valvavan.MessageBus.Interfaces;
using System;

namespace Valvavan.SharedMessages.Logon
{
    public class LockResultSharedMessage : ISharedMessage
    {
        public string LockRequestId { get; set; }

        public LockResultSharedMessage(string lockRequestId)
        {
            LockRequestId = lockRequestId ?? throw new ArgumentNullException(nameof(lockRequestId));
        }
    }
}
