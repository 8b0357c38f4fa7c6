/*
 * Payload asking to renew Entra ID VSC authentication. It carries a sender, an optional mobile
 * device, a renew request identifier, a VSC name, a pin and a token. Every string except
 * mobileDeviceId is null-checked in parameter order, and the first null throws
 * ArgumentNullException.
 */
using Valvavan.MessageBus.Interfaces;
using System;

namespace Valvavan.SharedMessages.VscProvisioning.EntraId
{
    public class RenewEntraIdVscAuthSharedMessage : ISharedMessage
    {
        public string SenderId { get; set; }
        /// <summary>
        /// Get-only and stored as given, null included.
        /// </summary>
        public string MobileDeviceId { get; }
        public string RenewRequestId { get; set; }
        public string VscName { get; set; }
        public string Pin { get; set; }

        public string Token { get; set; }

        public RenewEntraIdVscAuthSharedMessage(
            string senderId,
            string mobileDeviceId,
            string renewRequestId,
            string vscName,
            string pin,
            string token)
        {
            SenderId = senderId ?? throw new ArgumentNullException(nameof(senderId));
            MobileDeviceId = mobileDeviceId;
            RenewRequestId = renewRequestId ?? throw new ArgumentNullException(nameof(renewRequestId));
            VscName = vscName ?? throw new ArgumentNullException(nameof(vscName));
            Pin = pin ?? throw new ArgumentNullException(nameof(pin));
            Token = token ?? throw new ArgumentNullException(nameof(token));
        }
    }
}
