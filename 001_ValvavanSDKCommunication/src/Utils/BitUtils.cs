using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Valvavan.SDK.Communication.Utils
{
    public static class BitUtils
    {
        public static void SetBit(ref this byte Byte, int pos, bool value)
        {
            if (value)
                Byte |= (byte)(1 << pos);
            else
                Byte &= (byte)~(1 << pos);
        }

        public static void SetByte(ref byte Byte, params bool[] bitValues)
        {
            for (int i = 0; i < 8 && i < bitValues.Length; i++)
                SetBit(ref Byte, i, bitValues[i]);
        }

        public static bool GetBit(this byte Byte, int pos)
        {
            return (Byte & (1 << pos)) != 0;
        }

        public static byte[] SetIntToTwoByte(int num, bool reverse = false)
        {
            var intBytes = BitConverter.GetBytes(num);
            byte[] numBytes = new byte[2];
            Array.Copy(intBytes, numBytes, numBytes.Length);
            if (reverse)
                Array.Reverse(numBytes);
            return numBytes;
        }

        public static int GetIntFromOneByte(byte value)
        {
            return BitConverter.ToInt32(new byte[] { value, 0x00, 0x00, 0x00 }, 0);
        }

        public static int GetIntFromByteArray(byte[] value)
        {
            Array.Reverse(value);
            byte[] bytes = new byte[4];
            for (int i = 0; i < value.Length; i++)
            {
                bytes[i] = value[i];
            }
            return BitConverter.ToInt32(bytes, 0);
        }

        public static string GetTextFromByteArray(byte[] value, int startIndex)
        {
            List<byte> textBytes = new List<byte>();
            for (int i = startIndex; i < value.Length; i++)
            {
                if (value[i] == 0)
                    break;
                textBytes.Add(value[i]);
            }

            return Encoding.UTF8.GetString(textBytes.ToArray());
        }

        public static string GetTextFromByteArray(byte[] value, int startIndex, int lenght)
        {
            List<byte> textBytes = new List<byte>();
            textBytes.AddRange(value.Skip(startIndex).Take(lenght));

            return Encoding.UTF8.GetString(textBytes.ToArray());
        }

        public static byte IncrementSixthBit(byte value)
        {
            return (byte)(++value & 0b111111);
        }

        public static byte DecrementSixthBit(byte value)
        {
            return (byte)(--value & 0b111111);
        }

        public static bool IsArrayFiveBytesOrLess(byte[] array)
        {
            if (array.Length <= 5)
                return true;

            for (int i = 5; i < array.Length; i++)
            {
                if (array[i] != 0)
                    return false;
            }
            return true;
        }
    }
}
