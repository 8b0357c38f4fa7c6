/*
 * Gives byte identifiers for built-in connection providers, from Undefined at zero to Mobile at
 * five; values six to nineteen have no member.
 */
using System;

namespace Valvavan.SDK.Communication
{
    /// <summary>
    /// Any number greater than 19 can be used as an external provider
    /// </summary>
    public enum DefaultConnectionIdProvider : Byte
    {
        Undefined = 00,
        Csr = 01,
        WinBle = 02,
        Usb = 03,
        NFC = 04,
        Mobile = 05
    }
}
