/*
 * Builds the LINK and LOCKDEVICECODE requests. Both send a key zero-padded to 32 bytes, a code of
 * 6 to 8 bytes zero-padded to 8, and an unlock attempt count of 3 to 15. LINK can add a PIN. Only
 * LockDeviceCodeReply checks for SUCCESS; LinkReply gets only the base class checks.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Valvavan.SDK.Communication.Device.Exchange;

namespace Valvavan.SDK.Communication.Command
{
    public class LinkReply : ReplyBase
    {
        internal LinkReply(DirectCommandReply reply)
            : base(reply)
        {
        }
    }

    internal sealed class LinkCommand : DirectCommand
    {
        public LinkCommand(byte[] key, byte[] code, byte unlockAttempts, byte[] pin)
            : base(FwCommand.LINK)
        {
            // check legnth of command parameters
            if ((code.Length < 6) || (code.Length > 8) || 
                (unlockAttempts < 3) || (unlockAttempts > 15))
                throw new ArgumentException("Link parameter 2/3 error");

            if (key.Length > 32)
                throw new ArgumentException("Link parameter 1 error");

            // A null PIN is allowed and adds nothing after the attempt count.
            if (pin != null && pin.Length > 16)
                throw new ArgumentException("Link parameter 4 error");

            byte[] _key = new byte[32];
            byte[] _code = new byte[8];
            byte[] _pin = new byte[0];
            // A non-empty PIN is padded to at least 8 bytes: 4 bytes become 8, 12 stay 12; an
            // empty PIN adds no bytes.
            if (pin != null && pin.Length != 0)
                _pin = new byte[Math.Max(pin.Length, 8)];

            // copy parameters
            Array.Copy(code, 0, _code, 0, code.Length);
            Array.Copy(key, 0, _key, 0, key.Length);
            if (pin != null)
                Array.Copy(pin, 0, _pin, 0, pin.Length);

            // The payload is 32 key bytes, 8 code bytes and 1 attempt byte, then any PIN bytes,
            // giving 41 bytes without a PIN.
            PutValue(_key);
            PutValue(_code);
            PutValue(unlockAttempts);

            if (pin != null)
                PutValue(_pin);
        }
    }

    public sealed class LockDeviceCodeReply : ReplyBase
    {
        internal LockDeviceCodeReply(DirectCommandReply reply)
            : base(reply)
        {
            CheckCode(reply.Code, (int)FwCommand.SUCCESS);
        }
    }

    internal sealed class LockDeviceCodeCommand : DirectCommand
    {
        public LockDeviceCodeCommand(byte[] key, byte[] code, byte UnlockAttempts)
            : base(FwCommand.LOCKDEVICECODE)
        {
            // check legnth of command parameters
            if ((code.Length < 6) || (code.Length > 8) || (UnlockAttempts < 3) || (UnlockAttempts > 15))
                throw new ArgumentException("LockDeviceCode parameters error");

            // A 16-byte key is zero-filled to 32; keys longer than 32 bytes are rejected.
            if (key.Length > 32)
                throw new ArgumentException("LockDeviceCode parameters error");

            byte[] _key = new byte[32];
            byte[] _code = new byte[8];

            // copy parameters
            Array.Copy(code, 0, _code, 0, code.Length);
            Array.Copy(key, 0, _key, 0, key.Length);

            PutValue(_key);
            PutValue(_code);
            PutValue(UnlockAttempts);
        }
    }
}
