/*
 * Serves as the base for decoded replies. The constructor rejects firmware error codes; subclasses
 * then check their expected code and decode fields with the byte helpers. A null reply skips every
 * check.
 */
using System;
using Valvavan.SDK.Communication.Device.Exchange;
using Valvavan.SDK.Communication.Utils;

namespace Valvavan.SDK.Communication.Command
{
    public abstract class ReplyBase
    {
        internal ReplyBase(DirectCommandReply reply)
        {
            if (reply == null)
                return;

            // Codes 0xE100 through 0xEFFF go to ThrowFirmwareError before any subclass parsing
            // runs.
            if (reply.Code >= 0xE100 && reply.Code <= 0xEFFF)
                ValvavanException.ThrowFirmwareError(reply.Code);
        }

        /// <summary>
        /// The default reads the high byte first and reverse reads the low byte first, so 0x12,0x34
        /// gives 0x1234, or 0x3412 reversed.
        /// </summary>
        protected UInt16 GetValueAsUInt16(byte[] data, int startIndex, bool reverse = false)
        {
            UInt16 value = 0;

            if (reverse)
            {
                value = (UInt16)((data[startIndex + 1] << 8) | data[startIndex]);
            }
            else
            {
                value = (UInt16)((data[startIndex] << 8) | data[startIndex + 1]);
            }

            return value;
        }

        protected UInt32 GetValueAsUInt32(byte[] data, int startIndex, bool reverse = false)
        {
            UInt32 value = 0;

            if (reverse)
            {
                value = (UInt32)((data[startIndex + 3] << 24) | (data[startIndex + 2] << 16) | (data[startIndex + 1] << 8) | (data[startIndex]));
            }
            else
            {
                // The same order rule applies over four bytes: 0x01,0x02,0x03,0x04 gives
                // 0x01020304, or 0x04030201 reversed.
                value = (UInt32)(data[startIndex] << 24) | (UInt32)(data[startIndex + 1] << 16) | (UInt32)(data[startIndex + 2] << 8) | data[startIndex + 3];
            }

            return value;
        }

        protected void CheckCode(int code, int expected)
        {
            if (code != expected)
                throw new ValvavanException(ValvavanErrorCode.WrongReplyData);
        }

        protected void CheckCode(int code, FwCommand expected)
        {
            CheckCode(code, (int)expected);
        }

        /// <summary>
        /// Accepts the starting code plus 0 to 255, so a start of 0x100 admits 0x100 through 0x1FF;
        /// the storage replies use this offset as the table number.
        /// </summary>
        protected void CheckCodeRange(int code, int expectedStartingCode)
        {
            if (code < expectedStartingCode || code > expectedStartingCode + 0xFF)
                throw new ValvavanException(ValvavanErrorCode.WrongReplyData);
        }

        protected void CheckCodeRange(int code, FwCommand expectedStartingCode)
        {
            CheckCodeRange(code, (int)expectedStartingCode);
        }
    }
}
