/*
 * Payload naming a sender and the VSC whose authentication was disabled. Both strings are
 * null-checked in order, so a null senderId is reported before vscName.
 */
using System;
using Valvavan.MessageBus.Interfaces;

namespace Valvavan.SharedMessages.VscProvisioning
{
    public class VscAuthDisabledByUserSharedMessage : ISharedMessage
    {
        public string SenderId { get; set; }
        public string VscName { get; set; }

        public VscAuthDisabledByUserSharedMessage(string senderId, string vscName)
        {
            SenderId = senderId ?? throw new ArgumentNullException(nameof(senderId));
            VscName = vscName ?? throw new ArgumentNullException(nameof(vscName));
        }
    }
}
