/*
 * Builds and normalizes OTP records: byte arrays that begin with a fixed three-byte header. The
 * two converters wrap a raw secret. The legacy form adds a length byte when the secret does not
 * already carry one, and the current form adds a flags byte and a length byte. Both return empty
 * input, and input that already has the header, unchanged. ApplyOtpLengthDupFix removes a repeated
 * length byte from a record that has the header.
 */
using Valvavan.SDK.Communication.PasswordManager;
using System;
using System.Linq;

namespace Valvavan.SDK.Communication.Utils
{
    internal static class OtpUtils
    {
        private static readonly byte[] otpHeader = new byte[] { 0x4F, 0x54, 0x50 };

        internal static byte[] ApplyOtpLengthDupFix(byte[] otpRecord)
        {
            bool OtpHeaderFound = otpHeader.SequenceEqual(otpRecord.Take(3));
            if (OtpHeaderFound)
            {
                byte[] otpParams = otpRecord.Skip(3).ToArray();
                // Matches a record whose first two bytes after the header are both length bytes.
                // For header+[5,4,a,b,c,d], the six bytes give 5 == 6-1, 4 == 6-2 and 5-1 == 4, so
                // the first byte is dropped and header+[4,a,b,c,d] is returned.
                if ((otpParams[0] - 1 == otpParams[1]) && (otpParams[0] == otpParams.Length - 1) && (otpParams[1] == otpParams.Length - 2))
                {
                    return otpHeader.Concat(otpParams.Skip(1)).ToArray();
                }
            }
            return otpRecord;
        }

        internal static byte[] ConvertOtpSecretToOtpRecordLegacy(byte[] secret)
        {
            if (secret.Length == 0) return secret;
            bool OtpHeaderFound = otpHeader.SequenceEqual(secret.Take(3));
            if (OtpHeaderFound) return secret;
            byte Length = secret[0];
            // A first byte equal to the count of the remaining bytes is taken as an existing
            // length prefix: [3,x,y,z] gets only the header, while [9,x] becomes header+[2,9,x].
            bool OtpLengthFound = Length == secret.Skip(1).Count();
            if (OtpLengthFound) 
                return otpHeader.Concat(secret).ToArray();
            else
                return otpHeader.Append((byte)secret.Length).Concat(secret).ToArray();
        }

        internal static byte[] ConvertOtpSecretToOtpRecord(byte[] secret, OtpFlags otpFlags)
        {
            if (secret.Length == 0) return secret;
            bool OtpHeaderFound = otpHeader.SequenceEqual(secret.Take(3));
            if (OtpHeaderFound) return secret;

            byte flags = 0;
            // Flags layout: bit 7 set, bits 6 to 4 clear, bits 3 and 2 select the hash, bits 1 and
            // 0 select the digit count.
            BitUtils.SetBit(ref flags, 7, true); // Bit 7 Reserved. Must be “1”
            BitUtils.SetBit(ref flags, 6, false); // Bit 6 Reserved. Must be “0”
            BitUtils.SetBit(ref flags, 5, false);
            BitUtils.SetBit(ref flags, 4, false);

            // Hash algorithm.
            switch (otpFlags.HashAlgorithm)
            {
                case HashAlgoritmCode.Sha1:
                    BitUtils.SetBit(ref flags, 3, false);
                    BitUtils.SetBit(ref flags, 2, false);
                    break;

                case HashAlgoritmCode.Sha256:
                    BitUtils.SetBit(ref flags, 3, false);
                    BitUtils.SetBit(ref flags, 2, true);
                    break;

                case HashAlgoritmCode.Sha512:
                    BitUtils.SetBit(ref flags, 3, true);
                    BitUtils.SetBit(ref flags, 2, false);
                    break;

                // Unknown algorithms leave bits 3 and 2 clear, which is the same encoding as Sha1.
                default:
                    break;
            }

            if (otpFlags.IsEightDigits)
            {
                BitUtils.SetBit(ref flags, 1, false);
                BitUtils.SetBit(ref flags, 0, true);
            }
            else
            {
                BitUtils.SetBit(ref flags, 1, false);
                BitUtils.SetBit(ref flags, 0, false);
            }

            // Sha256 with eight digits gives flags 0x85 (bits 7, 2 and 0), and Sha1 with six
            // digits gives 0x80. The result is header, flags, secret length, then the secret.
            return otpHeader.Append(flags).Append((byte)secret.Length).Concat(secret).ToArray();
        }
    }
}
