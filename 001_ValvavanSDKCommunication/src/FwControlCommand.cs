/*
 * Gives one-byte control codes 0x10 to 0x1A plus 0x1f for debug, with 0xff for undefined.
 */
namespace Valvavan.SDK.Communication
{
    public enum FwControlCommand : byte
    {
        /// <summary>
        /// Undefined is 0xff rather than zero, so default(FwControlCommand) is zero and has no
        /// named member.
        /// </summary>
        UNDEFINED = 0xff,
        COMMIT = 0x10,
        PROGRESS = 0x11,
        CANCEL = 0x12,
        RESET = 0x13,
        SHUTDOWN = 0x14,
        CONFIRM = 0x15,
        STATUS = 0x16,
        BUSY = 0x17,
        WIPE = 0x18,
        LOCK = 0x19,
        NEEDBUTTON = 0x1A,
        FINGERPRINT = 0x1B,
        DEBUG = 0x1f
    }
    //0 - stop/init state
    //1 - wrong command sequence/bad params/not implemented
    //2 - device locked/wrong pin
    //3 - reserved
    //4 - buffer overrun/bad data
    //5 - bad signature/unauthorized
    //6 - encrypted channel required
    //7 - wrong answer
}
