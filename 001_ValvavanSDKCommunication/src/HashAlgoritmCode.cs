/*
 * Selects SHA-1, SHA-256 or SHA-512, numbered 0 to 2 by declaration order.
 */
namespace Valvavan.SDK.Communication
{
    public enum HashAlgoritmCode
    {
        Sha1,
        Sha256,
        Sha512
    }
}
