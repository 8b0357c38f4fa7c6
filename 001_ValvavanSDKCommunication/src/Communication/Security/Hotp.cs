using System;
using System.Security.Cryptography;

namespace Communication.Security
{
    /// <summary>
    /// An implementation of an HMAC-based One-Time Password generator.
    /// </summary>
    public sealed class Hotp : IDisposable
    {
        private readonly int _codeLength;
        private readonly HMAC _hmac;

        /// <summary>
        /// Initializes an instance of the Hotp class, using the provided key and HMAC algorithm.
        /// </summary>
        /// <param name="secret">Key data that will be used to construct the HMAC generator.</param>
        /// <param name='codeLength'>How many digits will the resulting code have. Default is 6.</param>
        public Hotp(byte[] secret, int codeLength = 6)
        {
            if (codeLength < 6 || codeLength > 8)
                throw new ArgumentOutOfRangeException(nameof(codeLength));
            if (secret.Length < 16)
                throw new ArgumentException(nameof(secret));

            this._hmac = new HMACSHA1(secret);
            _codeLength = codeLength;
        }

        /// <summary>
        /// Generates a numeric HOTP value based on the loaded key and the specified counter value.
        /// </summary>
        /// <param name="counter">Counter value to use in generating a code.</param>
        /// <returns>The numeric HOTP value</returns>
        public string GenerateCode(long counter)
        {
            // Section 5.2 of RFC 4226 describes this part of the calculation.
            byte[] counterBytes = BitConverter.GetBytes(counter);

            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(counterBytes);
            }

            byte[] hash = _hmac.ComputeHash(counterBytes);
            int offset = hash[hash.Length - 1] & 0xf;
            int hotpnum = (hash[offset + 0] & 0x7f) << 24
                        | (hash[offset + 1] & 0xff) << 16
                        | (hash[offset + 2] & 0xff) << 8
                        |  hash[offset + 3] & 0xff;

            int mod = (int)Math.Pow(10, _codeLength);
            return (hotpnum % mod).ToString(new string('0', _codeLength));
        }

        /// <summary>
        /// Check if a supplied code matches the one calculated from the supplied K value and counter.
        /// </summary>
        /// <param name="code">The HOTP code value to check.</param>
        /// <param name="counter">The counter value to use when calculating a value.</param>
        /// <returns>true if the supplied value is correct otherwise false.</returns>
        public bool VerifyCode(string code, long counter)
        {
            if (string.IsNullOrWhiteSpace(code) || code.Length != _codeLength)
            {
                return false;
            }

            return GenerateCode(counter) == code;
        }

        public static byte[] GenerateSecret(int length = 20)
        {
            using (var rng = new RNGCryptoServiceProvider())
            {
                byte[] secret = new byte[length];
                rng.GetBytes(secret);
                return secret;
            }
        }

        #region IDisposable
        public void Dispose()
        {
            _hmac.Dispose();
        }
        #endregion
    }
}
