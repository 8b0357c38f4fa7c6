/*
 * Holds a 16-bit flag mask stored with an account. Bits 0 to 5 carry meaning and the other ten are
 * reserved. Flags combine freely; for example, HAS_OTP | IS_USER_ACCOUNT gives 0x0003.
 */
using System;

namespace Valvavan.SDK.Communication
{
    [Flags]
    public enum StorageTableFlags : ushort
    {
        HAS_OTP = 0x0001,               // The account has two-factor authentication
        IS_USER_ACCOUNT = 0x0002,       // This account was entered by the user in Valvavan Client
        IS_ENTERPRISE_ACCOUNT = 0x0004, // This account was obtained from the Valvavan Enterprise Server
        IS_HIDDEN = 0x0008,             // Hide account from the user. The user does not see it either in the UI or in the HES. The SDK can use such accounts.        
        IS_UNLOCK_ACCOUNT = 0x0010,     // An account intended for Windows unlock, it can be updated with data from HES
        IS_DELETED = 0x0020,            // Transitional state for sync process
        /// <summary>
        /// Reserved names jump from 7 to 10 while the bits continue at 0x0100, so a name's number
        /// does not give its bit position.
        /// </summary>
        RESERVED6 = 0x0040,
        RESERVED7 = 0x0080,

        RESERVED10 = 0x0100,
        RESERVED11 = 0x0200,
        RESERVED12 = 0x0400,
        RESERVED13 = 0x0800,
        RESERVED14 = 0x1000,
        RESERVED15 = 0x2000,
        RESERVED16 = 0x4000,
        RESERVED17 = 0x8000,
    }
}
