/*
 * Holds fingerprint module status codes in one byte value. Zero is idle. In the shown values the
 * upper nibble separates the success (9), running (A) and error (E) groups. The lower nibble gives
 * the task (1 add to 5 clear) or the error number.
 */
namespace Valvavan.SDK.Communication
{
    //Must correspond to FPL status codes
    public enum FingerprintStatus
    {
        Idle = 0x0,

        // Upper nibble is task number, lower nibble is state
        // State is 1: Ok
        Success_ADD = 0x91,
        Success_REMOVE = 0x92,
        Success_SEARCH = 0x93,
        Success_CANCEL = 0x94,
        Success_CLEAR = 0x95,

        // State is 2: Running
        Run_ADD = 0xA1,
        /// <summary>
        /// Lower nibbles match the success group, so 0xA3 is the search task while running and 0x93
        /// is the same task finished.
        /// </summary>
        Run_REMOVE = 0xA2,
        Run_SEARCH = 0xA3,
        Run_CANCEL = 0xA4,
        Run_CLEAR = 0xA5,

        // Error states have upper nibble 'E', and lower nibble is error number.
        Error0 = 0xE0,  // FPL Init failed or AuthGetEncryptedSmSecret failed
        Error1 = 0xE1,  // FPL OpenDevice failed
        Error2 = 0xE2,  // FPL AutoDetectBaudrate failed or hmcCheckBootloader/hmcReadInfo sequence failed
        Error3 = 0xE3,  // FPL SwitchBaudrate failed or SensorClearSecretHash failed
        Error4 = 0xE4,  // The present sensor lock FW version not match
        Error5 = 0xE5,  // Command is not supported or AuthMain failed
        Error6 = 0xE6,  // FPL SetMode failed
        Error7 = 0xE7,  // Receive data failed
        Error8 = 0xE8,  // FPL StartSamplingVerify failed
        Error9 = 0xE9,  // FPL StartSamplingEnroll failed
        ErrorA = 0xEA,  // FPL GetSensorInfo failed
        ErrorB = 0xEB,  // FPL GetEnrollResult failed
        ErrorC = 0xEC,  // FPL GetVerifyResult failed
        ErrorD = 0xED,  // A unknown error occurred
        /// <summary>
        /// ErrorE at 0xEE is the last error value; a raw byte such as 0xEF still casts without
        /// error but has no named member.
        /// </summary>
        ErrorE = 0xEE,  // The specified enroll slot is occupied or the specified id is not enrolled
    }
}
