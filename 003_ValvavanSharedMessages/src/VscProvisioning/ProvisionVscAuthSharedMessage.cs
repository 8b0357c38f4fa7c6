/*
 * Payload for provisioning VSC authentication through a certificate template. It carries a mobile
 * device, template identifier, certificate configuration, CSP name, user, domain, device name,
 * optional physical device identifier and token. The constructor checks every string except
 * physicalMobileDeviceId in parameter order and throws ArgumentNullException for the first null.
 * Empty strings pass.
 */
using Valvavan.MessageBus.Interfaces;
using System;

namespace Valvavan.SharedMessages.VscProvisioning
{
    public class ProvisionVscAuthSharedMessage : ISharedMessage
    {
        /// <summary>
        /// Get-only, so only the constructor sets it. The other properties have public setters that
        /// bypass the constructor's null checks.
        /// </summary>
        public string MobileDeviceId { get; }

        public string CertificateTemplateId { get; set; }
        public string CertificateConfig { get; set; }
        public string CspName { get; set; }
        public string UserName { get; set; }
        public string DomainName { get; set; }
        public string MobileDeviceName { get; set; }
        public string PhysicalMobileDeviceId { get; set; }        
        public string Token { get; set; }

        public ProvisionVscAuthSharedMessage(
            string mobileDeviceId,
            string certificateTemplateId,
            string certificateConfig,
            string cspName,
            string userName,
            string domainName,
            string mobileDeviceName,
            string physicalMobileDeviceId,            
            string token)
        {
            MobileDeviceId = mobileDeviceId ?? throw new ArgumentNullException(nameof(mobileDeviceId));
            CertificateTemplateId = certificateTemplateId ?? throw new ArgumentNullException(nameof(certificateTemplateId));
            CertificateConfig = certificateConfig ?? throw new ArgumentNullException(nameof(certificateConfig));
            CspName = cspName ?? throw new ArgumentNullException(nameof(cspName));
            UserName = userName ?? throw new ArgumentNullException(nameof(userName));
            DomainName = domainName ?? throw new ArgumentNullException(nameof(domainName));
            MobileDeviceName = mobileDeviceName ?? throw new ArgumentNullException(nameof(mobileDeviceName));
            // The only argument stored without a check, so null is allowed here.
            PhysicalMobileDeviceId = physicalMobileDeviceId;            
            Token = token ?? throw new ArgumentNullException(nameof(token));
        }
    }
}
