/*
 * Builds the set-PIN request with the same layout as ChangePinCommand but code SETPIN: new and old
 * PINs of 1 to 8 bytes, each zero-padded to 8, new first. The reply gets only the base class
 * checks.
 */
using System;
using Valvavan.SDK.Communication.Device.Exchange;

namespace Valvavan.SDK.Communication.Command
{
    internal class SetPinReply : ReplyBase
    {
        public SetPinReply(DirectCommandReply reply)
            : base(reply)
        {
        }
    }

    internal sealed class SetPinCommand : DirectCommand
    {
        public SetPinCommand(byte[] pin, byte[] oldPin)
            : base(FwCommand.SETPIN)
        {
            if ((pin.Length < 1) || (pin.Length > 8) || (oldPin.Length < 1) || (oldPin.Length > 8))
                throw new ArgumentException();

            byte[] _newPin = new byte[8];
            Array.Copy(pin, _newPin, pin.Length);

            byte[] _oldPin = new byte[8];
            Array.Copy(oldPin, _oldPin, oldPin.Length);

            PutValue(_newPin);
            PutValue(_oldPin);
        }
    }
}
