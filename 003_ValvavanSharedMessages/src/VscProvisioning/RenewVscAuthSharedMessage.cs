/*
 * Sealed payload asking to renew a VSC. It carries a sender, an optional mobile device, a renew
 * request identifier, a VSC name, a pin, a certificate template identifier, a certificate
 * configuration and a token. Every string except mobileDeviceId is null-checked in parameter
 * order. RenewVscAuthReplySharedMessage has a RenewRequestId property with the same name.
 */
using System;
using Valvavan.MessageBus.Interfaces;

namespace Valvavan.SharedMessages.VscProvisioning
{
    public sealed class RenewVscAuthSharedMessage : ISharedMessage
    {
        public string SenderId { get; set; }
        /// <summary>
        /// Get-only and stored as given, null included.
        /// </summary>
        public string MobileDeviceId { get; }
        public string RenewRequestId { get; set; }
        public string VscName { get; set; }
        public string Pin { get; set; }
        public string CertificateTemplateId { get; set; }
        public string CertificateConfig { get; set; }
        public string Token { get; set; }

        public RenewVscAuthSharedMessage(
            string senderId,
            string mobileDeviceId,
            string renewRequestId,
            string vscName,
            string pin,
            string certificateTemplateId,
            string certificateConfig,            
            string token)
        {
            SenderId = senderId ?? throw new ArgumentNullException(nameof(senderId));
            MobileDeviceId = mobileDeviceId;
            RenewRequestId = renewRequestId ?? throw new ArgumentNullException(nameof(renewRequestId));
            VscName = vscName ?? throw new ArgumentNullException(nameof(vscName));
            Pin = pin ?? throw new ArgumentNullException(nameof(pin));
            CertificateTemplateId = certificateTemplateId ?? throw new ArgumentNullException(nameof(certificateTemplateId));
            CertificateConfig = certificateConfig ?? throw new ArgumentNullException(nameof(certificateConfig));            
            Token = token ?? throw new ArgumentNullException(nameof(token));
        }
    }
}
