/*
 * Small in-place helpers that add or remove a trailing suffix; the ref parameter replaces the
 * caller's string.
 */
using System;
using System.Collections.Generic;

namespace Valvavan.SDK.Communication.Utils
{
    public static class StringUtils
    {
        public static void EnsureTrailingChar(ref string str, string ch)
        {
            if (!str.EndsWith(ch))
            {
                str = str + ch;
            }
        }

        public static void EnsureNotTrailingChar(ref string str, string ch)
        {
            if (str.EndsWith(ch))
            {
                // Removes exactly one character, the last one.
                str = str.Remove(str.Length - 1, 1);
            }
        }
    }
}
