/*
 * Signs and verifies data with the RSA key of an X.509 certificate, always using SHA-256 and
 * PKCS#1 v1.5 padding. Overloads that take string data treat it as Base64: they decode the data
 * and signature and Base64-encode the returned signature. Overloads that take a string certificate
 * decode it from Base64 into an X509Certificate2 and forward to the certificate overloads. Signing
 * needs a certificate that holds an RSA private key; verifying uses only the public key.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Valvavan.SDK.Communication.Utils
{
    public class SdkCertificateUtils
    {
        public const string CERTIFICATE_SUBJECT_NAME = "CN=Valvavan Client Certificate";

        /// <summary>
        /// Shared by signing and verification; changing either value makes earlier signatures fail
        /// to verify.
        /// </summary>
        static readonly HashAlgorithmName DEFAULT_HASH_ALGORITHM = HashAlgorithmName.SHA256;
        static readonly RSASignaturePadding DEFAULT_PADDING = RSASignaturePadding.Pkcs1;

        public static byte[] SignData(X509Certificate2 cert, byte[] data)
        {
            // The private-key object is disposed as soon as the signature is produced.
            using (RSA rsa = cert.GetRSAPrivateKey())
            {
                return rsa.SignData(data, DEFAULT_HASH_ALGORITHM, DEFAULT_PADDING);
            }
        }

        public static string SignData(X509Certificate2 cert, string data)
        {
            // The string is decoded as Base64, not encoded as text, so input that is not valid
            // Base64 throws FormatException.
            var dataBytes = Convert.FromBase64String(data);
            var signature = SignData(cert, dataBytes);
            return Convert.ToBase64String(signature);
        }

        public static string SignData(string certData, string data)
        {
            // certData is the Base64 form of the certificate bytes; a new certificate object is
            // built on every call.
            X509Certificate2 certificate = new X509Certificate2(Convert.FromBase64String(certData));
            return SignData(certificate, data);
        }

        public static byte[] SignData(string certData, byte[] data)
        {
            X509Certificate2 certificate = new X509Certificate2(Convert.FromBase64String(certData));
            return SignData(certificate, data);
        }

        public static bool VerifyData(X509Certificate2 cert, byte[] dataToVerify, byte[] signature)
        {
            var rsaPublicKey = cert.GetRSAPublicKey();
            // A signature that does not match makes this return false rather than throw.
            return rsaPublicKey.VerifyData(dataToVerify, signature, DEFAULT_HASH_ALGORITHM, DEFAULT_PADDING);
        }

        public static bool VerifyData(X509Certificate2 cert, string dataToVerify, string signature)
        {
            var dataToVerifyBytes = Convert.FromBase64String(dataToVerify);
            var signatureBytes = Convert.FromBase64String(signature);
            return VerifyData(cert, dataToVerifyBytes, signatureBytes);
        }

        public static bool VerifyData(string certData, byte[] dataToVerify, byte[] signature)
        {
            X509Certificate2 certificate = new X509Certificate2(Convert.FromBase64String(certData));
            return VerifyData(certificate, dataToVerify, signature);
        }

        public static bool VerifyData(string certData, string dataToVerify, string signature)
        {
            X509Certificate2 certificate = new X509Certificate2(Convert.FromBase64String(certData));
            return VerifyData(certificate, dataToVerify, signature);
        }

        public static X509Certificate2 CreateCertificate(string certData)
        {
            return new X509Certificate2(Convert.FromBase64String(certData));
        }
    }
}
