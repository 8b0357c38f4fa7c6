/*
 * Small crypto primitives used by the helpers: PBKDF2 key derivation, random buffers and salts
 * from the system RNG, an exact-count read for a stream, and SHA-256 hashing. Each call
 * creates its own RNG or hash object, so nothing is shared between calls.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Valvavan.SDK.Communication.Security
{
    public static class CryptoUtils
    {
        /// <summary>
        /// Both overloads use Rfc2898DeriveBytes with its default HMAC-SHA1. The same password,
        /// salt, iterations and length always give the same bytes, which is how Decrypt rebuilds
        /// the key from the stored salt.
        /// </summary>
        public static byte[] GetPbkdf2Bytes(string password, byte[] salt, int iterations = 100000, int outputBytes = 32)
        {
            var pbkdf2 = new Rfc2898DeriveBytes(password, salt)
            {
                IterationCount = iterations
            };
            return pbkdf2.GetBytes(outputBytes);
        }

        public static byte[] GetPbkdf2Bytes(byte[] password, byte[] salt, int iterations = 100000, int outputBytes = 32)
        {
            var pbkdf2 = new Rfc2898DeriveBytes(password, salt, iterations);
            return pbkdf2.GetBytes(outputBytes);
        }

        public static byte[] CreateRandomBuf(int size)
        {
            byte[] buf = new byte[size];
            using (RNGCryptoServiceProvider rngProvider = new RNGCryptoServiceProvider())
            {
                rngProvider.GetBytes(buf);
            }
            return buf;
        }

        public static byte[] CreateRandomSalt(int size)
        {
            byte[] salt = new byte[size];
            using (RNGCryptoServiceProvider rngProvider = new RNGCryptoServiceProvider())
            {
                // GetNonZeroBytes puts a value from 1 to 255 in every position, unlike
                // CreateRandomBuf, which allows zeros.
                rngProvider.GetNonZeroBytes(salt);
            }
            return salt;
        }

        /// <summary>
        /// Reads all bytes from a stream, such as a CryptoStream.
        /// </summary>
        /// <returns>The number of bytes been read.</returns>
        public static int ReadAllBytes(this Stream stream, byte[] buffer, int offset, int count)
        {
            int totalReadBytes = 0;

            // Reads until count bytes have been stored from offset on; for example, a 128-byte
            // header may arrive as 112 then 16 bytes. At end of stream it stops and returns the
            // number of bytes stored so far.
            while (totalReadBytes < count)
            {
                int unreadBytesLeft = count - totalReadBytes;
                int readBytes = stream.Read(buffer, offset + totalReadBytes, unreadBytesLeft);
                if (readBytes <= 0)
                    return totalReadBytes;

                totalReadBytes += readBytes;
            }

            return totalReadBytes;
        }

        public static byte[] GetSHA256Hash(byte[] buffer)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Returns the 32-byte digest of the whole buffer.
                return sha.ComputeHash(buffer);
            }
        }
    }
}
