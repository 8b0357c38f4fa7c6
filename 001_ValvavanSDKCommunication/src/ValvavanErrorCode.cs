/*
 * Holds one error space for the whole SDK, with zero as success. 0xE1xx holds firmware errors,
 * 0xE2xx crypto library errors and 0xE3xx answer checks. Lower ranges group password manager
 * errors from 302, Bluetooth from 401, channel from 501, HES from 600, boot from 700 and SDK
 * errors from 1000.
 */
namespace Valvavan.SDK.Communication
{
    // All codes must correspond to the list of codes in SDK VALVAVAN_SDK_Specification.md
    public enum ValvavanErrorCode
    {
        // Expected
        Ok = 0,

        /// <summary>
        /// Firmware codes use the high byte 0xE1 with a one-byte error number; FwUnknownError,
        /// 0xE1FF, is at the top of that byte.
        /// </summary>
        ERR_UNKNOWN_MESSAGE = 0xE101,
        ERR_NOT_INITIALIZED = 0xE102,
        ERR_ALREADY_INITIALIZED = 0xE103,
        ERR_ENCRYPTION_REQ = 0xE104,
        ERR_DEVICE_LOCKED_BY_PIN = 0xE105,
        ERR_UNAUTHORIZED = 0xE106,
        ERR_DEVICE_LOCKED_BY_CODE = 0xE107,
        ERR_UNSUPPORTED = 0xE109,
        ERR_MESSAGE_TOO_LONG = 0xE10a,
        ERR_NO_ENCRYPTION = 0xE10b,
        ERR_INVALID_PARAMETER = 0xE10d,
        ERR_OPERATION_CANCELED = 0xE10e,
        ERR_HARDWARE_FAULT = 0xE10f,
        ERR_PIN_TOO_SHORT = 0xE111,
        ERR_KEY_WRONG = 0xE112,
        ERR_PIN_WRONG = 0xE113,
        ERR_CHANNEL_BUSY = 0xE115,
        ERR_TIMEOUT = 0xE118,
        ERR_PIN_REQ = 0xE119,
        ERR_BUTTON_REQ = 0xE11a,
        ERR_PIN_NOT_SET = 0xE11b,
        ERR_NO_DATA = 0xE11c,
        ERR_NO_LICENSE = 0xE11d,
        ERR_LICENSE_EXPIRED = 0xE11e,
        ERR_INVALID_LICENSE = 0xE11f,
        FwUnknownError = 0xE1FF,
        /// <summary>
        /// Crypto library codes use 0xE2; 0xE209 is followed by 0xE210, so 0xE20a to 0xE20f have no
        /// member.
        /// </summary>
        ERR_SC_INVALID_PARAMS = 0xE201,
        ERR_SC_INVALID_LENGTH = 0xE202,
        ERR_SC_INVALID_PUBKEY = 0xE203,
        ERR_SC_INVALID_BUFSIZE = 0xE204,
        ERR_SC_INVALID_SO = 0xE205,
        ERR_SC_INVALID_STATE = 0xE206,
        ERR_SC_INVALID_PRIVKEY = 0xE207,
        ERR_SC_INVALID_SIGNATURE = 0xE208,
        ERR_SC_WRONG_SECRET = 0xE209,
        ERR_SC_NO_RNG_FUNCTION = 0xE210,
        ERR_SC_WRONG_MAC = 0xE211,
        CryptolibUnknownError = 0xE2FF,
        /// <summary>
        /// The 0xE3xx range holds only a wrong answer and a data mismatch.
        /// </summary>
        ERR_WRONG_ANSWER = 0xE301,
        ERR_DATA_MISMATCH = 0xE302,
        /// <summary>
        /// Password manager codes run from 0x12E to 0x137, decimal 302 to 311.
        /// </summary>
        PmPasswordCannotBeEmpty = 0x12E,
        PmPasswordNameCannotBeEmpty = 0x12F,
        PmPasswordNameAlreadyExists = 0x130,
        PmPasswordNotFound = 0x131,
        PmOtpSecretHasInvalidFormat = 0x132,
        PmLoginCannotBeEmpty = 0x133,
        PmInvalidFlagsMask = 0x134,
        PmStorageIdCannotBeEmpty = 0x135,
        PmTimestampCannotBeEmpty = 0x136,
        PmStorageIdIsInvalid = 0x137,

        // Bluetooth
        BleResponseTimeout = 0x191,
        BleConnectionNotConnected = 0x192,
        BleCharacteristicWriteError = 0x193,
        BleSendError = 0x194,
        BleInvalidPacketNumber = 0x195,
        BlePacketParseError = 0x196,
        BleDisconnecting = 0x197,
        BleServiceError = 0x198,

        // Channel
        ChannelVerificationFailed = 0x1F5,
        ChannelNotVerified = 0x1F6,
        WrongReplyData = 0x1F7,
        WrongPayloadLength = 0x1F8,
        InvalidChannelNo = 0x1F9,
        MainChannelNotVerified = 0x1FA,
        ChannelAlreadyVerified = 0x1FB,
        ZeroChannelCannotBeVerfieid = 0x1FC,
        RemoteSendError = 0x1FD,
        RemoteChannelNotVerified = 0x1FE,
        DeviceNotConnectedToAnyHost = 0x1FF,
        RemoteConnectionTimedOut = 0x200,
        ChannelNotFound = 0x201,
        ChannelVerificationTimedOut = 0x202,
        ChannelVerificationInProgress = 0x203,
        InvalidMessageSignuture = 0x204,
        FailedToEstablishRemoteConnection = 0x205,
        ChannelInitializationFailed = 0x206,
        ChannelNotAuthorized = 0x207,
        ChannelNotInitialized = 0x208,

        // HES
        HesUnknownError = 0x258,
        HesNotConnected = 0x259,
        HesVerificationFailed = 0x25A,
        HesConnectionNotInitialized = 0x25B,
        HesWorkstationNotApproved = 0x25C,
        HesFailedEstablishRemoteDeviceConnection = 0x25D,
        // skip 0x25E,
        HesDeviceNotFound = 0x25F,
        HesEmptyDeviceAccessProfile = 0x260,
        HesEmptyMasterKey = 0x261,
        HesDeviceAuthorizationFailed = 0x262,
        HesDeviceNotAssignedToAnyUser = 0x263,
        HesDeviceHubDisconnected = 0x264,
        HesAppHubDisconnected = 0x265,
        HesDeviceCompromised = 0x266,
        HesDeviceLocked = 0x267,
        HesDeviceLinkedToAnotherServer = 0x268,
        HesDeviceWipedOnAnotherServer = 0x269,
        HesAlarm = 0x26A,
        HesUpdatedDeviceNull = 0x26B,
        HesVaultWasManuallyWiped = 0x26C,
        HesInvalidMasterKey = 0x26D,
        HesRecipientNotFound = 0x26E,
        HesAuthorizationFailed = 0x26F,
        HesWorkstationsRegisterLimitExceeded = 0x270,
        HesRegistrationFailed = 0x271,

        // Fw update
        BootUnknownError = 0x2BC,
        BOOT_STATUS_WRITE_ERROR = 0x2BD,
        BOOT_STATUS_ERASE_REQ = 0x2BE,
        BOOT_STATUS_LOW_BATTERY = 0x2BF,
        BOOT_STATUS_PARTIAL = 0x2C0,
        BOOT_STATUS_BAD_SIGNATURE = 0x2C1,
        BOOT_STATUS_INVALID_ADDR = 0x2C2,
        BOOT_STATUS_CRC_ERROR = 0x2C3,
        BOOT_STATUS_ALREADY_SET = 0x2C4,
        BOOT_STATUS_HARDWARE = 0x2C5,
        BOOT_STATUS_WRONG_PARAMETER = 0x2C6,

        /// <summary>
        /// Firmware update failures that are not device statuses start at 750 (0x2EE).
        /// </summary>
        FwUpdateBootBadImageFile = 0x2EE,
        FwUpdateBootConnectFailed = 0x2EF,
        FwUpdateNoBootInImage = 0x2F0,

        // SDK errors
        UnknownError = 0x3E8,
        ThirdPartyException = 0x3E9, // was: InternalError
        StorageWriteError = 0x3EA,
        DeviceAlreadyExists = 0x3EB,
        ChannelAlreadyExists = 0x3EC,
        // skip 0x3ED
        // skip 0x3EE
        LongOperationNotFound = 0x3EF,
        // skip 0x3F0
        DeviceIsLocked = 0x3F1,
        ButtonConfirmationTimeout = 0x3F2,
        NoConnectedUI = 0x3F3,
        AlreadyStarted = 0x3F4,
        DeviceNotAssignedToUser = 0x3F5,
        DeviceHasBeenWiped = 0x3F6,
        GetPinTimeout = 0x3F7,
        DeviceAuthorizationFailed = 0x3F8,
        DeviceInitializationTimeout = 0x3F9,
        DeviceDisconnected = 0x3FA,
        DeviceRemoved = 0x3FB,
        DeviceNotFound = 0x3FC,
        /// <summary>
        /// Repeats 0x3FC, so it equals DeviceNotFound: ToString and equality cannot tell the two
        /// apart, and a switch that lists both as case labels does not compile.
        /// </summary>
        RemoteDeviceNotFound = 0x3FC,
        WorkstationUnlockerConnectTimeout = 0x3FD,
        NoEmptyLicenseSlot = 0x3FE,
        DeviceInBootloaderMode = 0x3FF,
        DeviceIsBusy = 0x400,
        RemoteDeviceCreationCancelled = 0x401,
        GetActivationCodeTimeout = 0x402,
        DeviceIsLockedByPin = 0x403,
        DeviceIsLockedByCode = 0x404,
        HesRequestTimeout = 0x405,
        GetPasswordTimeout = 0x406,
        FileCorruptOrPasswordIncorrect = 0x407,
        UnknownFileVersion = 0x408,
        LicenseAlreadyLoaded = 0x409,
        FingerprintConfirmationTimeout = 0x40A,
        FingerprintOperationTimeout = 0x40B,
        HesAuthorizationApiUnavailable = 0x40C,
        /// <summary>
        /// 0x40D, decimal 1037, is the highest SDK value; only the firmware and crypto codes at
        /// 0xE1xx and above are larger.
        /// </summary>
        MessageTooShort = 0x40D,
    }
}
