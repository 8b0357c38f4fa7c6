/*
 * Payload holding a certificate and a CA public certificate as strings. The constructor stores
 * both without validation, so either may be null or empty.
 */
using Valvavan.MessageBus.Interfaces;

namespace Valvavan.SharedMessages.VscProvisioning.EntraId
{
    public class CreateCertificateForEntraIdSharedMessageReply : ISharedMessage
    {
        public string Certificate { get; set; }
        public string CaPublicCertificate { get; set; }

        public CreateCertificateForEntraIdSharedMessageReply(string certificate, string caPublicCertificate)
        {
            Certificate = certificate;
            CaPublicCertificate = caPublicCertificate;
        }
    }
}
