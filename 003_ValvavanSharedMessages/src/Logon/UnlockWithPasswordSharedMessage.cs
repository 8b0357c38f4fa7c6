/*
 * Message-bus payload carrying a sender, an unlock request identifier, an unlock token, and a
 * username with its password. The constructor checks all five strings in parameter order and
 * throws ArgumentNullException naming the first null one, so no partly filled instance is
 * returned.
 */
using Valvavan.MessageBus.Interfaces;
using System;

namespace Valvavan.SharedMessages.Logon
{
    public class UnlockWithPasswordSharedMessage : ISharedMessage
    {
        public string SenderId { get; set; }
        public string UnlockRequestId { get; set; }
        public string UnlockToken { get; set; }
        public string Username { get; set; }
        /// <summary>
        /// The setter is public, so a later assignment skips the constructor's null check.
        /// </summary>
        public string Password { get; set; }

        public UnlockWithPasswordSharedMessage(string senderId, string unlockRequestId, string unlockToken, string username, string password)
        {
            SenderId = senderId ?? throw new ArgumentNullException(nameof(senderId));
            UnlockRequestId = unlockRequestId ?? throw new ArgumentNullException(nameof(unlockRequestId));
            UnlockToken = unlockToken ?? throw new ArgumentNullException(nameof(unlockToken));
            Username = username ?? throw new ArgumentNullException(nameof(username));
            Password = password ?? throw new ArgumentNullException(nameof(password));
        }
    }
}
