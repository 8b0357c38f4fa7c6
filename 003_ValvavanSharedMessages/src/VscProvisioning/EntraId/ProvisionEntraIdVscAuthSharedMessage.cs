/*
 * Payload for provisioning VSC authentication with Entra ID. It carries the mobile device, user,
 * domain, device name, physical device identifier, token and CSP name. Checks run in assignment
 * order, not parameter order, so when several arguments are null the exception names the one
 * assigned first. For example, null domain and null token report token.
 */
using System;
using Valvavan.MessageBus.Interfaces;

namespace Valvavan.SharedMessages.VscProvisioning.EntraId
{
    public class ProvisionEntraIdVscAuthSharedMessage : ISharedMessage
    {
        /// <summary>
        /// Get-only, so it is fixed once the object is built, unlike the settable properties below.
        /// </summary>
        public string MobileDeviceId { get; }

        public string UserName { get; set; }
        public string Domain { get; set; }
        public string MobileDeviceName { get; set; }
        public string PhysicalMobileDeviceId { get; set; }
        public string Token { get; set; }

        public string CspName { get; set; }

        public ProvisionEntraIdVscAuthSharedMessage(
            string mobileDeviceId,
            string userName,
            string domain,
            string mobileDeviceName,
            string physicalMobileDeviceId,
            string token,
            string cspName)
        {
            MobileDeviceId = mobileDeviceId ?? throw new ArgumentNullException(nameof(mobileDeviceId));
            UserName = userName ?? throw new ArgumentNullException(nameof(userName));
            MobileDeviceName = mobileDeviceName ?? throw new ArgumentNullException(nameof(mobileDeviceName));
            // The only argument stored without a null check, so null is allowed here.
            PhysicalMobileDeviceId = physicalMobileDeviceId;
            Token = token ?? throw new ArgumentNullException(nameof(token));
            Domain = domain ?? throw new ArgumentNullException(nameof(domain));
            CspName = cspName ?? throw new ArgumentNullException(nameof(cspName));
        }
    }
}
