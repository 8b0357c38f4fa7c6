/*
 * Supplies the X509Certificate2 a client presents when it authenticates.
 */
using System.Security.Cryptography.X509Certificates;

namespace Valvavan.SDK.Communication.HES.Client.Authentication
{
    public interface IAuthCertificateProvider
    {
        X509Certificate2 GetAuthenticationCertificate();
    }
}
