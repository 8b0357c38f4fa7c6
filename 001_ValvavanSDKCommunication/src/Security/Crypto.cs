/*
 * Chooses a key kind, password or AES key, and defines internal flags for password character
 * classes.
 */
using System;
using Valvavan.SDK.Communication.Device;

namespace Valvavan.SDK.Communication.Security
{
    public enum CryptoKeyType
    {
        Password,
        AesKey
    }

    /// <summary>
    /// Each class is its own bit, so UpperCase | Numeric combines to 1 + 4 = 5.
    /// </summary>
    [Flags]
    enum PasswordChars
    {
        None = 0,
        UpperCase = 1 << 0,
        LowerCase = 1 << 1,
        Numeric = 1 << 2,
        Special = 1 << 3
    }
}
