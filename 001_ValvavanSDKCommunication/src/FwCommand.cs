/*
 * Holds firmware message command codes as int, although every value fits in 16 bits. Small values
 * up to 0x000f sit at the bottom, 0xA0xx holds requests and replies, and 0xA400 to 0xAF00 holds
 * storage operations.
 */
using System;

namespace Valvavan.SDK.Communication
{
    public enum FwCommand : int
    {
        UNDEFINED = 0x0000,
        PROGRESS = 0x0001,                                  // [D]ATA: Progress / 2Byte
        CANCEL = 0x0002,
        RESET = 0x0003,
        DEBUG = 0x000f,
        /// <summary>
        /// A reply often equals its request plus one: VERIFY 0xA000 gives VERIFYREPLY 0xA001,
        /// GETINFO 0xA004 gives INFO 0xA005, and GETROOTKEY 0xA012 gives ROOTKEY 0xA013.
        /// </summary>
        VERIFY = 0xA000,                                    //[D] Nonce: 64Byte, [R] Encrypted 64Byte, Wrong answer 64 byte
        VERIFYREPLY = 0xA001,                               //[D] Nonce: 64Byte, [R] Encrypted 64Byte, Wrong answer 64 byte
        SUCCESS = 0xA002,
        CLOSECHANNEL = 0xA003,                              //[D] 1 byte — im channle idx
        GETINFO = 0xA004,
        INFO = 0xA005,                                      //[R] name: 16 byte, [Struct with info]
        CHECKPASSPHRASE = 0xA007,                           //[D] Nonce: 41 Byte, [R] Encrypted 64Byte
        /// <summary>
        /// Declaration order is not numeric order: LINK is 0xA017 among entries near 0xA008, and
        /// CHANGEPIN 0xA023 follows SETPIN. C# accepts duplicate enum values silently, so a new
        /// code must be checked against every existing value.
        /// </summary>
        LINK = 0xA017,                                      //For dynamic remote channels request
        ACCESS = 0xA009,                                    
        GETACCESS = 0xA018,                                 //Get access tokens request
        GETACCESSREPLY = 0xA019,                            //Get access tokens request
        SETPIN = 0xA00A,
        CHANGEPIN = 0xA023,
        ENTERPIN = 0xA00B,
        UNLOCK = 0xA00E,
        WIPE = 0xA00F,
        GETROOTKEY = 0xA012,
        ROOTKEY = 0xA013,                                   //[R] Private RootKey 82 byte, Public RootKey 80 byte
        GETOTP = 0xA014,
        OTP = 0xA015,                                       //[R] XMACED [D], HKEY[D] = Ts[4] - Time stamp[4] + Services id (unique for each service) [1]
        CHANGEPASS = 0xA016,
        BOOT = 0xA0FE,
        LOADLICENSE = 0xA01A,
        QUERYLICENSE = 0xA01B,
        QUERYLICENSEREPLY = 0xA01C,
        LOCKDEVICECODE = 0xA021,
        UNLOCKDEVICECODE = 0xA022,
        SQUEEZE = 0xA024,                                   //Not supported in this HAL version
        SETDATETIME = 0xA025,
        LOGOUT = 0xA026,
        FP_GETINFO = 0xA030,
        FP_INFO = 0xA031,
        FP_ADD = 0xA032,
        FP_ADDREPLY = 0xA033,
        FP_REMOVE = 0xA034,
        /// <summary>
        /// Sits at FP_REMOVE plus one, 0xA035, the reply position in the fingerprint pairs that run
        /// from 0xA030 to 0xA03B.
        /// </summary>
        FP_REMOTEREPLY = 0xA035,
        FP_SEARCH = 0xA036,
        FP_SEARCHREPLY = 0xA037,
        FP_CANCEL = 0xA038,
        FP_CANCELREPLY = 0xA039,
        FP_EMPTY = 0xA03A,
        FP_EMPTYREPLY = 0xA03B,
        PING = 0xA01E,
        PINGREPLY = 0xA01F,
        BOOST = 0xA020,
        CONFIRM = 0xA00C,
        FETCHLOG = 0xA0FB,
        CLEARLOG = 0xA0FC,
        GETRANDOMDATA = 0xA03E,
        RANDOMDATA = 0xA03F,
        /// <summary>
        /// Storage commands step by 0x100 and keep the low byte zero, from read at 0xA400 up to the
        /// key list at 0xAE00 and the reply at 0xAF00.
        /// </summary>
        DS_READ = 0xA400,
        DS_WRITE = 0xA500,
        DS_DELETE = 0xA600,
        DS_ENUM = 0xA700,
        DS_LOOKUP = 0xA800,
        DS_SUBSTR = 0xA900,
        DS_REPLY = 0xAF00,
        DS_KEYLIST = 0xAE00,
    }
}
