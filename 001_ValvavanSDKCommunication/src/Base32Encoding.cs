using Valvavan.SDK.Communication.Security;
using System;

namespace Valvavan.SDK.Communication
{
    /// <summary>
    /// Provides the methods for converting the Base32 specification from and to bytes.
    /// The RFC defines a 160 bit key and at least 80 bits, therefore the maximum number of output characters must be no less than 32, therefore B32Bit is not supported. The B32Padding parameter is not supported.
    /// </summary>
    public static class Base32Encoding
    {
        private const char PADDING_CHAR = '=';

        /// <summary>
        /// Converts the Base32 characters to bytes.
        /// </summary>
        /// <param name="input">The Base32 characters to convert to bytes.</param>
        /// <returns>Returns a byte array from the converted Base32 characters.</returns>
        /// <exception cref="System.ArgumentNullException"><c>input</c> is <c>null</c>, or length is zero.</exception>
        public static byte[] ToBytes(char[] input)
        {
            if (input == null || input.Length == 0)
            {
                throw new ArgumentNullException(nameof(input));
            }

            // Start with the total number of valid Base32 characters in the given string;
            int validCharCt = 0;
            // An array to hold our usable "cleaned" characters
            char[] cleanedChars = new char[input.Length];

            try
            {
                // Loop through and check each character, we'll remove any "_PADDING_CH" characters as well as spaces.
                foreach (char current in input) // For Each character
                {
                    switch (current)
                    {
                        case ' ':
                            continue;
                        case PADDING_CHAR:
                            continue;
                        default:
                            cleanedChars[validCharCt] = current;
                            validCharCt++;
                            break; // Char checks okay :)
                    }
                }

                // Take the valid character count and find out what our output character size will be from the translate table.
                // We need to get the total number of *bits* output in groups of eight.  This is because it's the smallest common divisible factor of 5 and 8 as our output is in 5 bit chunks, input is 8 bit chunks.
                // We multiple by five because we'll be out putting 5 bits for every input character.
                int outputSize = validCharCt * 5 / 8;
                // Create the output array...
                byte[] output = new byte[outputSize];

                // What we'll do is go 'round our clean array gathering a buffer of 5 bits (since we removed _PADDING bits) and storing that in our 8 bit byte in the output array.
                byte nextByte = 0;
                int bitsRemaining = 8;
                int mask = 0;
                int arrayIndex = 0;

                // Loop through the valid character target (Base32 Table)
                for (int charsLeft = 0; charsLeft < validCharCt; charsLeft++)
                {
                    int currentCharValue = CharToValue(cleanedChars[charsLeft]);

                    // If we have more bits remaining than is required for the 5bit value...
                    if (bitsRemaining > 5)
                    {
                        mask = currentCharValue << (bitsRemaining - 5);
                        nextByte = (byte)(nextByte | mask);
                        bitsRemaining -= 5;
                    }
                    else
                    {
                        mask = currentCharValue >> (5 - bitsRemaining);
                        nextByte = (byte)(nextByte | mask);
                        output[arrayIndex++] = nextByte;
                        nextByte = (byte)(currentCharValue << (3 + bitsRemaining));
                        bitsRemaining += 3;
                    }
                }

                // If we didn't "fill up" the last request, let's make sure that we put that value in our output array also... instead of leaving it out in the cold.
                if (arrayIndex != outputSize)
                {
                    output[arrayIndex] = nextByte;
                }

                return output;
            }
            finally
            {
                MemSec.ZeroOut(ref cleanedChars);
            }
        }

        /// <summary>
        /// Converts the Base32 string to bytes.
        /// </summary>
        /// <param name="input">A Base32 encoded string to convert to bytes.</param>
        /// <returns>Returns a byte array from the converted Base32 string.</returns>
        /// <exception cref="System.ArgumentNullException"><c>input</c> is <c>null</c>, or length is zero.</exception>
        public static byte[] ToBytes(string input)
        {
            if (input == null || input.Length == 0)
            {
                throw new ArgumentNullException(nameof(input));
            }

            char[] chArrayInput = input.ToCharArray();

            try
            {
                return ToBytes(chArrayInput);
            }
            finally
            {
                MemSec.ZeroOut(ref chArrayInput);
            }
        }

        /// <summary>
        /// Converts the byte array to the defined Base32 specification.
        /// </summary>
        /// <param name="input">The byte array to convert.</param>
        /// <returns>Returns an encoded char[] Base32 string.</returns>
        /// <exception cref="System.ArgumentNullException"><c>input</c> is <c>null</c>, or length is zero.</exception>
        public static char[] ToCharArray(byte[] input)
        {
            if (input == null || input.Length == 0)
            {
                throw new ArgumentNullException(nameof(input));
            }

            // Let's create an array that is the exact length of our encoded output (in characters)
            int arraySizeOutput = ((int)Math.Ceiling(input.Length / 5.0)) * 8;
            // Create the output array...
            char[] output = new char[arraySizeOutput];

            //  Let's create a few workspace areas as well shall we?
            byte workArea = 0; // This is where we'll store 5 bits at a time from our output...
            byte bitsRemain = 5; // How many bits in the input's game ( remaining )
            int arrayIndex = 0; // Where to mark in our output array.

            // Now, for each byte...
            foreach (byte current in input)
            {
                // This will move the left pointer 5 bits over.
                // Then we add that buffer with the remaining bits we need to keep.

                workArea = (byte)(workArea | (current >> (8 - bitsRemain)));
                output[arrayIndex++] = ValueToChar(workArea);

                // Let's see if we ended up with less then three bits not converted....
                if (bitsRemain < 4)
                {
                    // Move... again, to the left with the right byte...

                    // Take the "remainder" of our bits, move them right... take the left 5 bits of that and save them out!
                    workArea = (byte)((current >> (3 - bitsRemain)) & 31);
                    output[arrayIndex++] = ValueToChar(workArea);

                    bitsRemain += 5;
                }

                bitsRemain -= 3;
                workArea = (byte)((current << bitsRemain) & 31);
            }

            // We should see if anything has been missing....
            // check to make sure we're not "missing" a output...
            // We are in case 1 if we still have space left in our output string.
            if (arrayIndex != arraySizeOutput)
            {
                output[arrayIndex++] = ValueToChar(workArea);

                // Once we're in case 1 here, we're done, and output[] will contain the charted value.
                while (arrayIndex != arraySizeOutput)
                {
                    // At this point, we begin adding trailing _PADDING_CHAR characters to round out to an 8 byte divisible.  
                    output[arrayIndex++] = PADDING_CHAR;
                }
            }

            return output;
        }

        /// <summary>
        /// Converts the byte array to the defined Base32 specification.
        /// </summary>
        /// <param name="input">The byte array to convert.</param>
        /// <returns>A string representation in Base32.</returns>
        /// <exception cref="System.ArgumentNullException"><c>input</c> is <c>null</c>, or length is zero.</exception>
        public static string ToString(byte[] input)
        {
            if (input == null || input.Length == 0)
            {
                throw new ArgumentNullException(nameof(input));
            }

            char[] chArray = ToCharArray(input);

            try
            {
                return new string(chArray);
            }
            finally
            {
                MemSec.ZeroOut(ref chArray);
            }
        }

        private static int CharToValue(char c)
        {
            int i = c;

            // Between upper A, Z
            if (i < 91 && i > 64)
            {
                return i - 65;
            }

            // Between digits 2, 7
            if (i < 56 && i > 49)
            {
                return i - 24;
            }

            // Between lower a, z
            if (i < 123 && i > 96)
            {
                return i - 97;
            }

            throw new ArgumentException("Character is not a BASE32 character.", nameof(c));
        }

        /// <summary>
        /// Converts the byte given to the Base32 character equivalent.
        /// </summary>
        /// <param name="b">Byte to convert.</param>
        /// <returns>A char given the Base32 input.</returns>
        /// <exception cref="System.ArgumentException">Thrown for various reasons, always has an error message.</exception>
        private static char ValueToChar(byte b)
        {
            // Between 0, 25
            if (b < 26)
            {
                return (char)(b + 65);
            }

            if (b < 32)
            {
                return (char)(b + 24);
            }

            throw new ArgumentException("Byte is not a value BASE32 value.", nameof(b));
        }
    }
}
