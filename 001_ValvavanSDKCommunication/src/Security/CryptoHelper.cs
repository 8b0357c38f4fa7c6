/*
 * Public entry points for encryption. The static Encrypt, Decrypt, EncryptToFile and
 * DecryptFromFile overloads only open a MemoryStream or FileStream and pass it to AesCryptoHelper,
 * so they all share its versioned, salted format. Every overload without a keyType uses
 * CryptoKeyType.Password. The instance string methods use a separate headerless format of IV plus
 * ciphertext in Base64, with a caller-supplied key. The certificate methods encrypt with the
 * certificate's RSA key under OAEP with SHA-256.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Valvavan.SDK.Communication.Security
{
    public class CryptoHelper
    {
        private const int IVLength = 16;
        /// <summary>
        /// OAEP with SHA-256 limits plaintext length by key size. For a 2048-bit key, one call can
        /// take at most 256 − 2·32 − 2 = 190 bytes.
        /// </summary>
        private static readonly RSAEncryptionPadding rsaEncryptionPadding = RSAEncryptionPadding.OaepSHA256;

        /// <summary>
        /// key is used directly as the AES key, so it must be 16, 24 or 32 bytes; nothing is
        /// derived from it.
        /// </summary>
        public string EcryptString(byte[] key, string value)
        {
            using (var aes = new AesCryptoServiceProvider())
            {
                aes.Key = key;
                aes.Padding = PaddingMode.PKCS7;
                aes.Mode = CipherMode.CBC;
                // A new random IV on each call means equal strings encrypt to different text.
                // DecryptString takes the IV back from the front of the output.
                aes.GenerateIV();
                
                var IVBytes = aes.IV;

                byte[] valueBytes = Encoding.UTF8.GetBytes(value);
                byte[] valueEncyptedBytes = aes.CreateEncryptor().TransformFinalBlock(valueBytes, 0, valueBytes.Length);

                // The output is the IV followed by the ciphertext. Example: "abc" is 3 UTF-8
                // bytes, padded to one 16-byte block, so 32 bytes in all and a 44-character Base64
                // string.
                var allBytes = new byte[IVBytes.Length + valueEncyptedBytes.Length];
                Array.Copy(IVBytes, 0, allBytes, 0, IVBytes.Length);
                Array.Copy(valueEncyptedBytes, 0, allBytes, IVBytes.Length, valueEncyptedBytes.Length);

                // This format carries no VERSION, salt or MAGIC, so it is not interchangeable with
                // the Encrypt and Decrypt overloads.
                return Convert.ToBase64String(allBytes);
            }
        }

        public string DecryptString(byte[] key, string valueBase64)
        {
            using (var aes = new AesCryptoServiceProvider())
            {
                aes.Key = key;
                aes.Padding = PaddingMode.PKCS7;
                aes.Mode = CipherMode.CBC;

                byte[] valueBytes = Convert.FromBase64String(valueBase64);
                byte[] IVBytes = new byte[IVLength];

                // The first 16 bytes are taken as the IV, matching EcryptString's layout. The rest
                // is decrypted in one TransformFinalBlock call.
                Array.Copy(valueBytes, 0, IVBytes, 0, IVLength);

                aes.IV = IVBytes;

                // A wrong key or altered text usually throws CryptographicException from the
                // padding check. Here it is not mapped to a ValvavanException.
                byte[] plainTextBytes = aes.CreateDecryptor().TransformFinalBlock(valueBytes, IVBytes.Length, (valueBytes.Length - IVBytes.Length));
                return Encoding.UTF8.GetString(plainTextBytes);
            }
        }

        public static byte[] Encrypt<T>(T data, byte[] key, CryptoKeyType keyType, Type[] collectionMembersType = null)
        {
            using (MemoryStream memStream = new MemoryStream())
            {
                AesCryptoHelper.Encrypt(memStream, data, key, keyType, collectionMembersType);

                // AesCryptoHelper's CryptoStream closes memStream, but MemoryStream.ToArray still
                // returns the written bytes after close, so the result holds the full padded
                // output.
                return memStream.ToArray();
            }
        }

        /// <summary>
        /// The bytes are always treated as a password and run through PBKDF2 with the stored salt.
        /// </summary>
        public static byte[] Encrypt<T>(T data, byte[] password, Type[] collectionMembersType = null)
        {
            return Encrypt(data, password, CryptoKeyType.Password, collectionMembersType);
        }

        public static byte[] Encrypt(byte[] data, byte[] key, CryptoKeyType keyType)
        {
            using (MemoryStream memStream = new MemoryStream())
            {
                AesCryptoHelper.Encrypt(memStream, data, key, keyType);

                return memStream.ToArray();
            }
        }

        public static byte[] Encrypt(byte[] data, byte[] password)
        {
            return Encrypt(data, password, CryptoKeyType.Password);
        }

        public static void EncryptToFile<T>(T data, string outFileName, byte[] key, CryptoKeyType keyType, Type[] collectionMembersType = null)
        {
            // FileMode.Create truncates any existing file at outFileName before writing.
            using (FileStream fs = new FileStream(outFileName, FileMode.Create, FileAccess.Write))
            {
                AesCryptoHelper.Encrypt(fs, data, key, keyType, collectionMembersType);
            }  
        }

        public static void EncryptToFile<T>(T data, string outFileName, byte[] password, Type[] collectionMembersType = null)
        {
            EncryptToFile(data, outFileName, password, CryptoKeyType.Password, collectionMembersType);
        }

        public static void EncryptToFile(byte[] data, string outFileName, byte[] key, CryptoKeyType keyType)
        {
            using (FileStream fs = new FileStream(outFileName, FileMode.Create, FileAccess.Write))
            {
                AesCryptoHelper.Encrypt(fs, data, key, keyType);
            }
        }

        public static void EncryptToFile(byte[] data, string outFileName, byte[] password)
        {
            EncryptToFile(data, outFileName, password, CryptoKeyType.Password);
        }

        /// <summary>
        /// data must be the whole array produced by an Encrypt overload with the same keyType, T
        /// and extra types.
        /// </summary>
        public static T Decrypt<T>(byte[] data, byte[] key, CryptoKeyType keyType, Type[] collectionMembersType = null)
        {
            T decryptedData;

            using (MemoryStream memStream = new MemoryStream(data))
            {
                decryptedData = AesCryptoHelper.Decrypt<T>(memStream, key, keyType, collectionMembersType);
            }

            return decryptedData;
        }

        public static T Decrypt<T>(byte[] data, byte[] password, Type[] collectionMembersType = null)
        {
            return Decrypt<T>(data, password, CryptoKeyType.Password, collectionMembersType);
        }

        public static byte[] Decrypt(byte[] data, byte[] key, CryptoKeyType keyType)
        {
            byte[] plainData;

            using (MemoryStream memStream = new MemoryStream(data))
            {
                plainData = AesCryptoHelper.Decrypt(memStream, key, keyType);
            }

            return plainData;
        }

        public static byte[] Decrypt(byte[] data, byte[] password)
        {
            return Decrypt(data, password, CryptoKeyType.Password);
        }

        public static T DecryptFromFile<T>(string inputFileName, byte[] key, CryptoKeyType keyType, Type[] collectionMembersType = null)
        {
            T decryptedData;

            // FileMode.Open throws if the file does not exist. The file must start with the clear
            // VERSION prefix.
            using (FileStream fin = new FileStream(inputFileName, FileMode.Open, FileAccess.Read))
            {
                decryptedData = AesCryptoHelper.Decrypt<T>(fin, key, keyType, collectionMembersType);
            }

            return decryptedData;
        }

        public static T DecryptFromFile<T>(string inputFileName, byte[] password, Type[] collectionMembersType = null)
        {
            return DecryptFromFile<T>(inputFileName, password, CryptoKeyType.Password, collectionMembersType);
        }

        public static byte[] DecryptFromFile(string inputFileName, byte[] key, CryptoKeyType keyType)
        {
            byte[] plainData;

            using (FileStream fin = new FileStream(inputFileName, FileMode.Open, FileAccess.Read))
            {
                plainData = AesCryptoHelper.Decrypt(fin, key, keyType);
            }

            return plainData;
        }

        public static byte[] DecryptFromFile(string inputFileName, byte[] ppassword)
        {
            return DecryptFromFile(inputFileName, ppassword, CryptoKeyType.Password);
        }

        /// <summary>
        /// Only the public key is used, so a certificate without its private key is enough. The
        /// matching private key is needed to decrypt.
        /// </summary>
        public static byte[] EncryptUsingCertificate(byte[] data, X509Certificate2 x509Certificate2)
        {
            if (x509Certificate2 == null)
                throw new ArgumentNullException(nameof(x509Certificate2));

            var encData = x509Certificate2.GetRSAPublicKey().Encrypt(data, rsaEncryptionPadding);
            return encData;
        }

        public static byte[] DecryptUsingCertificate(byte[] data, X509Certificate2 x509Certificate2)
        {
            if (x509Certificate2 == null)
                throw new ArgumentNullException(nameof(x509Certificate2));

            // A certificate without a private key is rejected with a plain Exception before any
            // key is fetched.
            return !x509Certificate2.HasPrivateKey 
                ? throw new Exception("Certificate not contains a private key.") 
                : x509Certificate2.GetRSAPrivateKey().Decrypt(data, rsaEncryptionPadding);
        }
    }
}
