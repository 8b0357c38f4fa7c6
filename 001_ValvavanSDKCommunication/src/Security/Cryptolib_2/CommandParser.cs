/*
 * Splits a Cryptolib command buffer into its command ID and its data payload, following the layout
 * in the summaries below.
 */
using System;
using System.Linq;

namespace Valvavan.SDK.Communication.Security.Cryptolib_2
{
    class CommandParser
    {
        /// <summary>
        /// Cryptolib commad structure: 
        /// | 2 bytes = commandID (BE byte order) | 2 bytes = length buffer (LE byte order) | variable length = buffer with data |
        /// </summary>
        public static int GetCommandId(byte[] command)
        {
            // Swapping the two bytes lets BitConverter read the big-endian ID on a little-endian
            // machine. Example: bytes 0x01 0x02 give 0x0102, which is 258.
            var commandBE = new byte[2]
            {
                command[1],
                command[0]
            };
            return BitConverter.ToInt16(commandBE, 0);
        }

        /// <summary>
        /// Cryptolib commad structure: 
        /// | 2 bytes = commandID (BE byte order) | 2 bytes = length buffer (LE byte order) | variable length = buffer with data |
        /// </summary>
        public static byte[] GetCommandData(byte[] command)
        {
            Int16 lengthBuffer = BitConverter.ToInt16(command, 2);
            // The length is read in machine byte order, which is little-endian on usual hardware.
            // Example: bytes 0x05 0x00 take 5 data bytes after the 4-byte prefix. Take stops at
            // the end of the array if fewer bytes follow.
            return command.Skip(4).Take(lengthBuffer).ToArray();
        }
    }
}
