using System;
using System.Linq;
using System.Text;

namespace Valvavan.SDK.Communication.Utils
{
    /// <summary>
    /// ConvertUtils Class
    /// </summary>
    public static class ConvertUtils
    {
        public static int BufToInt(byte[] p)
        {
            return (short)((p[0] << 8) | p[1]);
        }

        public static string ByteArrayToString(byte[] ba)
        {
            if (ba == null || ba.Length == 0)
                return string.Empty;

            StringBuilder hex = new StringBuilder(ba.Length * 3);
            foreach (byte b in ba)
                hex.AppendFormat("{0:X2}-", b);
            return hex.ToString(0, hex.Length - 1);
        }

        #region ByteArray to HexString Convert
        public static string ByteArrayToHexString(byte[] ba)
        {
            if (ba.Length == 0)
                return String.Empty;

            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }

        public static string ByteArrayToHexString(byte[] ba, int offset, int length, string format = null)
        {
            if (ba.Length == 0)
                return String.Empty;

            StringBuilder hex = new StringBuilder(length * 2);
            for (int i = offset; i < (offset + length); i++)
            {
                if (format == null)
                    hex.AppendFormat("{0:x2}", ba[i]);
                else
                    hex.AppendFormat(format, ba[i]);
            }
            return hex.ToString();
        }

        public static string ByteArrayToHexStringReverse(byte[] ba, int offset, int length, string format = null)
        {
            if (ba.Length == 0)
                return String.Empty;

            StringBuilder hex = new StringBuilder(length * 2);
            for (int i = (offset + length - 1); i >= offset; i--)
            {
                if (format == null)
                    hex.AppendFormat("{0:x2}", ba[i]);
                else
                    hex.AppendFormat(format, ba[i]);
            }
            return hex.ToString();
        }

        public static int HexStringToInt32(string str)
        {
            if (string.IsNullOrEmpty(str))
                return 0;

            byte[] bytes = HexStringToBytes(str);
            if (bytes.Length != 4)
                throw new InvalidCastException("Given hex string connot be converted to Int32");
            return (0x1000000 * bytes[0]) + (0x10000 * bytes[1]) + (0x100 * bytes[2]) + bytes[3];
        }

        public static short HexStringToInt16(string str)
        {
            if (string.IsNullOrEmpty(str))
                return 0;

            byte[] bytes = HexStringToBytes(str);
            if (bytes.Length != 2)
                throw new InvalidCastException("Given hex string connot be converted to Int16");
            return (short)(0x100 * bytes[0] + bytes[1]);
        }

        public static sbyte HexStringToSByte(string str)
        {
            if (string.IsNullOrEmpty(str))
                return 0;

            sbyte[] sbytes = HexStringToSBytes(str);
            if (sbytes.Length != 1)
                throw new InvalidCastException("Given hex string connot be converted to sbyte");
            return sbytes[0];
        }

        public static byte[] HexStringToBytes(string hex)
        {
            if (hex == null)
                return null;

            if (hex.Length == 0)
                return Array.Empty<byte>();

            int numChars = hex.Length;
            int numBytes = numChars / 2;
            byte[] bytes = new byte[numBytes];
            for (int i = 0; i < numBytes; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }

        public static sbyte[] HexStringToSBytes(string hex)
        {
            if (hex == null)
                return null;

            if (hex.Length == 0)
                return Array.Empty<sbyte>();

            int numChars = hex.Length;
            int numBytes = numChars / 2;
            sbyte[] bytes = new sbyte[numBytes];
            for (int i = 0; i < numBytes; i++)
                bytes[i] = Convert.ToSByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }

        public static string HexStringToString(string hex)
        {
            byte[] bytes = HexStringToBytes(hex);
            StringBuilder sb = new StringBuilder();
            foreach (byte asciiByte in bytes)
            {
                sb.Append(Convert.ToChar(asciiByte));
            }
            return sb.ToString();
        }
        #endregion

        public static uint ConvertToUnixTime(this DateTime datetime)
        {
            DateTime sTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return (uint)(datetime - sTime).TotalSeconds;
        }

        public static DateTime UnixTimeToDateTime(this uint unixtime)
        {
            DateTime sTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return sTime.AddSeconds(unixtime).ToLocalTime();
        }

        public static int CompareVersions(Version a, Version b)
        {
            Version aSimplified = new Version(a.Major, a.Minor == -1 ? 0 : a.Minor, a.Build == -1 ? 0 : a.Build, a.Revision == -1 ? 0 : a.Revision);
            Version bSimplified = new Version(b.Major, b.Minor == -1 ? 0 : b.Minor, b.Build == -1 ? 0 : b.Build, b.Revision == -1 ? 0 : b.Revision);

            return aSimplified.CompareTo(bSimplified);
        }

        internal static byte[] ConvertHSafeAppUrlToHClient(byte[] appOrUrl)
        {
            return Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(appOrUrl).Replace('\n', ';'));
        }
    }
}
