/*
 * Wipes sensitive char or byte buffers in place and then nulls the caller's variable. Other
 * references to the same array see only zeros afterward, and a null input does nothing.
 */
using System;

namespace Valvavan.SDK.Communication.Security
{
    internal static class MemSec
    {
        public static void ZeroOut(ref char[] array)
        {
            if (array == null)
                return;

            Array.Clear(array, 0, array.Length);

            array = null;
        }

        public static void ZeroOut(ref byte[] array)
        {
            if (array == null)
                return;

            Array.Clear(array, 0, array.Length);

            array = null;
        }
    }
}
