/*
 * Payload for saving VSC credentials: a sender, a VSC name, a pin and a single-character offline
 * identifier. The three strings are null-checked. offlineId is a char, a value type, so it needs
 * no check and any character is accepted.
 */
using Valvavan.MessageBus.Interfaces;
using System;

namespace Valvavan.SharedMessages.VscProvisioning
{
    public class SaveVscAuthCredentialsSharedMessage : ISharedMessage
    {
        public string SenderId { get; set; }
        public string VscName { get; set; }
        public string Pin { get; set; }
        public char OfflineId { get; set; }

        public SaveVscAuthCredentialsSharedMessage(string senderId, string vscName, string pin, char offlineId)
        {
            SenderId = senderId ?? throw new ArgumentNullException(nameof(senderId));
            VscName = vscName ?? throw new ArgumentNullException(nameof(vscName));
            Pin = pin ?? throw new ArgumentNullException(nameof(pin));
            OfflineId = offlineId;
        }
    }
}
