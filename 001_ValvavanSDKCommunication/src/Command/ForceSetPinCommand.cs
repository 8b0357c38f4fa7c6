using System;
using Valvavan.SDK.Communication.Device.Exchange;

namespace Valvavan.SDK.Communication.Command
{
    /// <summary>
    /// SETPIN with the master key in place of the old PIN: [0..7] new PIN (1 to 8 bytes, zero-padded),
    /// [8..39] master key, zero-padded to 32 bytes. The 40-byte length tells it from SetPinCommand (16 bytes).
    /// Reply as SetPinReply.
    /// </summary>
    internal sealed class ForceSetPinCommand : DirectCommand
    {
        public ForceSetPinCommand(byte[] pin, byte[] key)
            : base(FwCommand.SETPIN)
        {
            if ((pin.Length < 1) || (pin.Length > 8))
                throw new ArgumentException();

            byte[] _newPin = new byte[8];
            Array.Copy(pin, _newPin, pin.Length);

            byte[] _key = new byte[32];
            Array.Copy(key, 0, _key, 0, key.Length);

            PutValue(_newPin);
            PutValue(_key);
        }
    }
}
