using System;
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace Valvavan.SDK.Communication
{
    public class ValvavanException : Exception
    {
        public ValvavanErrorCode ErrorCode { get; private set; }
        public object[] Parameters { get; protected set; }

        [Newtonsoft.Json.JsonConstructor]
        [System.Text.Json.Serialization.JsonConstructor]
        public ValvavanException()
            : base(GetMessage(ValvavanErrorCode.UnknownError))
        {
            ErrorCode = ValvavanErrorCode.UnknownError;
            Parameters = new object[0];
        }

        public ValvavanException(ValvavanErrorCode code, params object[] parameters)
            : base(GetMessage(code))
        {
            Parameters = parameters;
            ErrorCode = code;
        }

        public ValvavanException(Exception ex)
            : base(ex.Message)
        {
            ErrorCode = ValvavanErrorCode.ThirdPartyException;
        }

        private static string GetMessage(ValvavanErrorCode code)
        {
            return $"{code} ({(ushort)code:X})";
        }

        public static void ThrowBootError(byte code)
        {
            switch (code)
            {
                case 0XE1: throw new ValvavanException(ValvavanErrorCode.BOOT_STATUS_LOW_BATTERY);
                case 0XE2: throw new ValvavanException(ValvavanErrorCode.BOOT_STATUS_ERASE_REQ);
                case 0XE3: throw new ValvavanException(ValvavanErrorCode.BOOT_STATUS_WRITE_ERROR);
                case 0XE4: throw new ValvavanException(ValvavanErrorCode.BOOT_STATUS_PARTIAL);
                case 0XE5: throw new ValvavanException(ValvavanErrorCode.BOOT_STATUS_BAD_SIGNATURE);
                case 0XE6: throw new ValvavanException(ValvavanErrorCode.BOOT_STATUS_INVALID_ADDR);
                case 0XE7: throw new ValvavanException(ValvavanErrorCode.BOOT_STATUS_CRC_ERROR);
                case 0XE8: throw new ValvavanException(ValvavanErrorCode.BOOT_STATUS_ALREADY_SET);
                case 0XE9: throw new ValvavanException(ValvavanErrorCode.BOOT_STATUS_HARDWARE);
                case 0XEA: throw new ValvavanException(ValvavanErrorCode.BOOT_STATUS_WRONG_PARAMETER);
                default: throw new ValvavanException(ValvavanErrorCode.BootUnknownError, $"0x{code:X2}");
            }
        }

        public static void ThrowFirmwareError(int code)
        {
            object valvavanErrorCode = Enum.ToObject(typeof(ValvavanErrorCode), code);

            // check if enum defines the value
            if (Enum.IsDefined(typeof(ValvavanErrorCode), valvavanErrorCode))
                throw new ValvavanException((ValvavanErrorCode)valvavanErrorCode);

            throw new ValvavanException(ValvavanErrorCode.FwUnknownError, $"0x{code:X2}");
        }
    }
}
