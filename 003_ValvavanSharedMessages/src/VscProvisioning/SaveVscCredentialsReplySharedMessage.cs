/*
 * Reply stating whether credentials were saved, together with the sender's identifier. A null
 * senderId throws ArgumentNullException, and the flag is copied unchanged.
 */
using Valvavan.MessageBus.Interfaces;
using System;

namespace Valvavan.SharedMessages.VscProvisioning
{
    public class SaveVscCredentialsReplySharedMessage : ISharedMessage
    {
        public string SenderId { get; set; }
        public bool CredentialsSaved { get; set; }

        public SaveVscCredentialsReplySharedMessage(string senderId, bool credentialsSaved)
        {
            SenderId = senderId ?? throw new ArgumentNullException(nameof(senderId));
            CredentialsSaved = credentialsSaved;
        }
    }
}
