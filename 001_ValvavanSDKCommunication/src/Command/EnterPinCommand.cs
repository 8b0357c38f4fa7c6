/*
 * Builds the enter-PIN request from a PIN of 1 to 8 bytes, zero-padded to exactly 8; the reply
 * gets only the base class checks.
 */
using System;
using Valvavan.SDK.Communication.Device.Exchange;

namespace Valvavan.SDK.Communication.Command
{
    internal class EnterPinReply : ReplyBase
    {
        public EnterPinReply(DirectCommandReply reply)
            : base(reply)
        {
        }
    }

    internal sealed class EnterPinCommand : DirectCommand
    {
        public EnterPinCommand(byte[] pin)
            : base(FwCommand.ENTERPIN)
        {
            // The message mentions only the maximum, but an empty PIN is rejected here too.
            if (pin.Length < 1 || pin.Length > 8)
                throw new ArgumentException("PIN is too long. Max length - 8 chars");

            byte[] newPin = new byte[8];
            Array.Copy(pin, newPin, pin.Length);

            PutValue(newPin);
        }
    }
}
