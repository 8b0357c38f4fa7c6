/*
 * Sealed reply giving the outcome of an offline auth data update, keyed by its request identifier.
 * The identifier must be non-null, while Success is taken as given.
 */
using Valvavan.MessageBus.Interfaces;
using System;

namespace Valvavan.SharedMessages.VscProvisioning
{
    public sealed class UpdateOfflineAuthDataReplySharedMessage : ISharedMessage
    {
        public string UpdateRequestId { get; set; }
        public bool Success { get; set; }

        public UpdateOfflineAuthDataReplySharedMessage(string updateRequestId, bool success)
        {
            UpdateRequestId = updateRequestId ?? throw new ArgumentNullException(nameof(updateRequestId));
            Success = success;
        }
    }
}
