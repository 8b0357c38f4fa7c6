using System;
using Valvavan.SDK.Communication.Device.Exchange;

namespace Valvavan.SDK.Communication.Command
{
    /// <summary>
    /// SETPIN with the master key alone: [0..31] master key, zero-padded to 32 bytes. The device drops its PIN
    /// and asks for a new one. The 32-byte length tells it from SetPinCommand (16) and ForceSetPinCommand (40).
    /// Reply as SetPinReply.
    /// </summary>
    internal sealed class ResetPinCommand : DirectCommand
    {
        public ResetPinCommand(byte[] key)
            : base(FwCommand.SETPIN)
        {
            byte[] _key = new byte[32];
            Array.Copy(key, 0, _key, 0, key.Length);

            PutValue(_key);
        }
    }
}
