/*
 * Payload naming a sender, an optional mobile device and a VSC by VscName. Sender and VscName are
 * null-checked. MobileDeviceId is get-only and is stored as given, including null.
 */
using Valvavan.MessageBus.Interfaces;
using System;

namespace Valvavan.SharedMessages.VscProvisioning
{
    public class DisableVscAuthSharedMessage : ISharedMessage
    {
        public string SenderId { get; set; }
        public string MobileDeviceId { get; }
        public string VscName { get; set; }

        public DisableVscAuthSharedMessage(string senderId, string mobileDeviceId, string vscName)
        {
            SenderId = senderId ?? throw new ArgumentNullException(nameof(senderId));
            MobileDeviceId = mobileDeviceId;
            VscName = vscName ?? throw new ArgumentNullException(nameof(vscName));
        }
    }
}
