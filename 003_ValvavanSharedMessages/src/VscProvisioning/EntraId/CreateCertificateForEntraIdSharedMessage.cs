/*
 * Sealed payload with a tenant identifier and a CSR string. Both properties are get-only and are
 * stored without any null or format check.
 */
using Valvavan.MessageBus.Interfaces;

namespace Valvavan.SharedMessages.VscProvisioning.EntraId
{
    public sealed class CreateCertificateForEntraIdSharedMessage : ISharedMessage
    {
        public string TenantId { get; }
        public string CSR { get; }

        public CreateCertificateForEntraIdSharedMessage(string tenantId, string csr)
        {
            TenantId = tenantId;
            CSR = csr;
        }
    }
}
