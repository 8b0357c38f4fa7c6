/*
 * Reports whether an unlock request succeeded, keyed by that request's identifier. A null
 * identifier throws ArgumentNullException, and Success is copied as given.
 */
using Valvavan.MessageBus.Interfaces;
using System;

namespace Valvavan.SharedMessages.Logon
{
    public class UnlockResultSharedMessage : ISharedMessage
    {
        public string UnlockRequestId { get; set; }
        public bool Success { get; set; }
        public UnlockResultSharedMessage(string unlockRequestId, bool success)
        {
            UnlockRequestId = unlockRequestId ?? throw new ArgumentNullException(nameof(unlockRequestId));
            Success = success;
        }
    }
}
