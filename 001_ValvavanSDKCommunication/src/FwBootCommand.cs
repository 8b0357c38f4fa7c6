/*
 * Holds bootloader command bytes and status reply bytes for a firmware update. Commands run from
 * 0x00 to 0x0a, with no members at 6, 7 and 9.
 */
using System;

namespace Valvavan.SDK.Communication
{
    [Flags]
    public enum FwBootCommand : byte
    {
        BOOT_CMD_VERSION = 0x00,    
        BOOT_CMD_ERASE = 0x01,      
        BOOT_CMD_INIT = 0x02,       
        BOOT_CMD_XFER = 0x03,       
        BOOT_CMD_COMMIT = 0x04, 
        BOOT_CMD_APPLY = 0x05,      
        BOOT_CMD_DISCONNECT = 0x08, 
        BOOT_CMD_VERSION2 = 0x0a
    }

    /// <summary>
    /// Status bytes are 0xA5 and 0xE1 to 0xEA. The SDK error enum reuses these names at 0x2BD and
    /// above, so casting a raw status byte numerically does not reach those codes; for example 0xE3
    /// matches BOOT_STATUS_WRITE_ERROR only by name.
    /// </summary>
    public enum FwBootCommandStatus : byte
    {
        BOOT_STATUS_OK = 0xA5,              // 5 = 1010 0101
        BOOT_STATUS_LOW_BATTERY = 0xE1,     // 4 = 1110 0001
        BOOT_STATUS_ERASE_REQ = 0xE2,       // 7 = 1110 0010
        BOOT_STATUS_WRITE_ERROR = 0xE3,     // 0 = 1110 0011
        BOOT_STATUS_PARTIAL = 0xE4,         // 6 = 1110 0100
        BOOT_STATUS_BAD_SIGNATURE = 0xE5,   // 2 = 1110 0101
        BOOT_STATUS_INVALID_ADDR = 0xE6,    // 1 = 1110 0110
        BOOT_STATUS_CRC_ERROR = 0xE7,       // 3 = 1110 0111
        BOOT_STATUS_ALREADY_SET = 0xE8,     // 8 = 1110 1000
        BOOT_STATUS_HARDWARE = 0xE9,        // 9 = 1110 1001
        BOOT_STATUS_WRONG_PARAMETER = 0xEA, // 10 = 1110 1010
    }
}
