/*
 * Stands in for the vault firmware's PIN rules. Layouts are those of the SDK's PIN commands (PINs zero-padded to 8
 * bytes, master keys to 32); every reply is SUCCESS without data (SetPinReply, ChangePinReply, EnterPinReply):
 *   SETPIN    [new PIN 8][old PIN 8]   (16 bytes) sets the first PIN (the old one is not looked at then); up to
 *                                      firmware 3.6.11 it also changes a set PIN, later firmware answers ERR_UNSUPPORTED
 *   SETPIN    [new PIN 8][master key 32] (40 bytes) sets a new PIN with the master key in place of the old PIN
 *   SETPIN    [master key 32]          (32 bytes) drops the PIN; the vault asks for a new one
 *   CHANGEPIN [new PIN 8][old PIN 8]   changes a set PIN (firmware 3.6.12 and later)
 *   ENTERPIN  [PIN 8]                  enters the PIN for this power session
 * A wrong PIN costs one attempt (ERR_PIN_WRONG); the last one locks the vault (ERR_DEVICE_LOCKED_BY_PIN) until the
 * master key sets a new PIN or unlocks it. The right PIN gives all attempts back. A new PIN shorter than the minimum
 * length is refused (ERR_PIN_TOO_SHORT). Every change of the access state goes out in a state packet.
 */
using System;
using System.Security.Cryptography;
using Valvavan.SDK.Communication;

namespace Valvavan.Stubs.Vault
{
    public sealed partial class Vault
    {
        const int PinSize = 8;
        static readonly Version ChangePinFirmware = new Version(3, 6, 12);

        [VaultCommand(FwCommand.SETPIN)]
        VaultReply SetPin(VaultRequest request)
        {
            switch (request.Data.Length)
            {
                case PinSize + PinSize:
                    RequirePinAccess();
                    var pin = NewPin(request.Slice(0, PinSize));
                    if (_pin != null)
                    {
                        if (Options.FirmwareVersion >= ChangePinFirmware)
                            throw new ValvavanException(ValvavanErrorCode.ERR_UNSUPPORTED);
                        CheckPin(request.Slice(PinSize, PinSize));
                    }
                    SetNewPin(pin);
                    break;
                case PinSize + MasterKeySize:
                    var forced = NewPin(request.Slice(0, PinSize));
                    CheckMasterKey(request.Slice(PinSize, MasterKeySize));
                    _lockedByPin = false;
                    SetNewPin(forced);
                    break;
                case MasterKeySize:
                    CheckMasterKey(request.Data);
                    _pin = null;
                    _pinRequired = false;
                    _newPinRequired = true;
                    _lockedByPin = false;
                    _pinAttemptsRemain = PinMaxTries;
                    break;
                default:
                    throw new ValvavanException(ValvavanErrorCode.ERR_INVALID_PARAMETER);
            }
            SendState();
            return VaultReply.Success();
        }

        [VaultCommand(FwCommand.CHANGEPIN)]
        VaultReply ChangePin(VaultRequest request)
        {
            if (Options.FirmwareVersion < ChangePinFirmware)
                throw new ValvavanException(ValvavanErrorCode.ERR_UNKNOWN_MESSAGE);
            if (request.Data.Length != PinSize + PinSize)
                throw new ValvavanException(ValvavanErrorCode.ERR_INVALID_PARAMETER);
            RequirePinAccess();
            if (_pin == null)
                throw new ValvavanException(ValvavanErrorCode.ERR_PIN_NOT_SET);

            var pin = NewPin(request.Slice(0, PinSize));
            CheckPin(request.Slice(PinSize, PinSize));
            SetNewPin(pin);
            SendState();
            return VaultReply.Success();
        }

        [VaultCommand(FwCommand.ENTERPIN)]
        VaultReply EnterPin(VaultRequest request)
        {
            if (request.Data.Length != PinSize)
                throw new ValvavanException(ValvavanErrorCode.ERR_INVALID_PARAMETER);
            RequirePinAccess();
            if (_pin == null)
                throw new ValvavanException(ValvavanErrorCode.ERR_PIN_NOT_SET);

            CheckPin(request.Data);
            _pinRequired = false;
            SendState();
            return VaultReply.Success();
        }

        /// <summary>PIN attempts the access profile allows (the factory's number until an ACCESS sets one).</summary>
        byte PinMaxTries => _pinMaxTries ?? Options.PinAttempts;

        /// <summary>PIN commands need a linked vault whose master key is not asked for, locked neither by code nor by PIN.</summary>
        void RequirePinAccess()
        {
            if (_masterKey == null || _masterKeyRequired)
                throw new ValvavanException(ValvavanErrorCode.ERR_UNAUTHORIZED);
            if (_lockedByCode)
                throw new ValvavanException(ValvavanErrorCode.ERR_DEVICE_LOCKED_BY_CODE);
            if (_lockedByPin)
                throw new ValvavanException(ValvavanErrorCode.ERR_DEVICE_LOCKED_BY_PIN);
        }

        /// <summary>The PIN without its zero padding, if it is long enough.</summary>
        byte[] NewPin(byte[] padded)
        {
            int length = UsedLength(padded);
            if (length == 0 || length < _minPinLength)
                throw new ValvavanException(ValvavanErrorCode.ERR_PIN_TOO_SHORT);
            return padded.AsSpan(0, length).ToArray();
        }

        /// <summary>Compares a zero-padded PIN with the vault's: the right one gives all attempts back, a wrong one costs one.</summary>
        void CheckPin(byte[] padded)
        {
            if (CryptographicOperations.FixedTimeEquals(Padded(_pin, PinSize), padded))
            {
                _pinAttemptsRemain = PinMaxTries;
                return;
            }

            if (_pinAttemptsRemain > 0)
                _pinAttemptsRemain--;
            _lockedByPin = _pinAttemptsRemain == 0;
            SendState();
            throw new ValvavanException(_lockedByPin ? ValvavanErrorCode.ERR_DEVICE_LOCKED_BY_PIN : ValvavanErrorCode.ERR_PIN_WRONG);
        }

        void SetNewPin(byte[] pin)
        {
            _pin = pin;
            _pinRequired = false;
            _newPinRequired = false;
            _pinAttemptsRemain = PinMaxTries;
        }

        static int UsedLength(byte[] padded)
        {
            int length = padded.Length;
            while (length > 0 && padded[length - 1] == 0)
                length--;
            return length;
        }

        static byte[] Padded(byte[] value, int size)
        {
            var padded = new byte[size];
            value?.AsSpan(0, Math.Min(size, value.Length)).CopyTo(padded);
            return padded;
        }
    }
}
