/*
 * Stands in for the vault firmware's master key rules: linking, the access profile, the passphrase (master key)
 * check and change, the lock by code, unlocking and wiping. Layouts are those of the SDK's commands (master keys and
 * codes zero-padded to 32 and 8 bytes, times and periods little-endian); replies are SUCCESS without data unless
 * named:
 *   LINK             [key 32][code 8][unlock attempts][PIN, none or 8 to 16 bytes]  an unlinked vault takes the key
 *   ACCESS           [key id][master key req][PIN req][button req][PIN min length][PIN max tries][2 reserved]
 *                    [time 4][master key period 4][PIN period 4][button period 4][key]  sets the access profile
 *   GETACCESS        -  -> GETACCESSREPLY, the profile as ACCESS set it (without the key), the time the vault's clock
 *   CHECKPASSPHRASE  [time 4][key]       the master key the vault asks for at the start of a session
 *   CHANGEPASS       [32][old key 32][32][new key 32]
 *   LOCKDEVICECODE   [key 32][code 8][unlock attempts]  locks the vault until the code is entered
 *   UNLOCKDEVICECODE [code 8]            a wrong code costs one unlock attempt; with none left only the master key unlocks
 *   UNLOCK           [key 32]            ends the locks by code and by PIN
 *   WIPE             [key 32]            the vault asks for the button; a short press wipes it (wipe packet WIPE_OK),
 *                                        a long press keeps it (WIPE_BUTTON_CANCEL), no press in time neither (WIPE_TIMEOUT)
 * Requirement bytes (bond 0x01, channel 0x02, connect 0x04): any of them makes the vault ask for the master key or
 * the button when a session starts, that is when it is switched on again (the stand-in has no other session start).
 * A PIN requirement without a PIN makes the vault ask for a new PIN at once. A wrong master key: ERR_KEY_WRONG.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Valvavan.SDK.Communication;

namespace Valvavan.Stubs.Vault
{
    public sealed partial class Vault
    {
        const int MasterKeySize = 32;
        const int CodeSize = 8;
        const int AccessProfileSize = 24;
        const int WipeConfirmSeconds = 30;

        // Access profile (ACCESS), kept as it came: bytes 0-7, then the three periods
        readonly byte[] _accessProfile = new byte[8];
        int _masterKeyPeriod;
        int _pinPeriod;
        int _buttonPeriod;
        byte? _pinMaxTries;

        // Lock by code
        byte[] _unlockCode;
        byte _unlockAttempts;

        // Wipe waiting for the button
        int _wipeRequest;
        bool _wipePending;
        byte _wipeChannel;

        byte MasterKeyReq => _accessProfile[1];
        byte PinReq => _accessProfile[2];
        byte ButtonReq => _accessProfile[3];

        [VaultCommand(FwCommand.LINK)]
        VaultReply Link(VaultRequest request)
        {
            if (_masterKey != null)
                throw new ValvavanException(ValvavanErrorCode.ERR_ALREADY_INITIALIZED);
            if (request.Data.Length < MasterKeySize + CodeSize + 1)
                throw new ValvavanException(ValvavanErrorCode.ERR_INVALID_PARAMETER);

            var pinField = request.Data.AsSpan(MasterKeySize + CodeSize + 1).ToArray();
            if (pinField.Length > 0 && (pinField.Length < PinSize || pinField.Length > 2 * PinSize || UsedLength(pinField) > PinSize))
                throw new ValvavanException(ValvavanErrorCode.ERR_INVALID_PARAMETER);
            var pin = pinField.Length > 0 ? NewPin(pinField) : null;
            SetUnlockCode(request.Slice(MasterKeySize, CodeSize), request.Data[MasterKeySize + CodeSize]);
            if (pin != null)
                SetNewPin(pin);

            _masterKey = request.Slice(0, MasterKeySize);
            _masterKeyRequired = false;
            _newPinRequired = _pin == null && PinReq != 0;
            SendState();
            return VaultReply.Success();
        }

        [VaultCommand(FwCommand.ACCESS)]
        VaultReply Access(VaultRequest request)
        {
            if (request.Data.Length <= AccessProfileSize || request.Data.Length > AccessProfileSize + MasterKeySize)
                throw new ValvavanException(ValvavanErrorCode.ERR_INVALID_PARAMETER);
            CheckMasterKey(request.Data.AsSpan(AccessProfileSize).ToArray());
            byte minLength = request.Data[4], maxTries = request.Data[5];
            if (minLength > PinSize || maxTries == 0 || maxTries > 15)
                throw new ValvavanException(ValvavanErrorCode.ERR_INVALID_PARAMETER);

            request.Data.AsSpan(0, _accessProfile.Length).CopyTo(_accessProfile);
            _masterKeyPeriod = (int)request.UInt32LE(12);
            _pinPeriod = (int)request.UInt32LE(16);
            _buttonPeriod = (int)request.UInt32LE(20);
            _minPinLength = minLength;
            _pinMaxTries = maxTries;
            if (!_lockedByPin)
                _pinAttemptsRemain = maxTries;
            _newPinRequired = _pin == null && PinReq != 0;
            SendState();
            return VaultReply.Success();
        }

        [VaultCommand(FwCommand.GETACCESS)]
        VaultReply GetAccess(VaultRequest request)
        {
            RequireLinked();
            var profile = new byte[AccessProfileSize];
            _accessProfile.CopyTo(profile, 0);
            BitConverter.GetBytes(UnixNow).CopyTo(profile, 8);
            BitConverter.GetBytes(_masterKeyPeriod).CopyTo(profile, 12);
            BitConverter.GetBytes(_pinPeriod).CopyTo(profile, 16);
            BitConverter.GetBytes(_buttonPeriod).CopyTo(profile, 20);
            return new VaultReply(FwCommand.GETACCESSREPLY, profile);
        }

        [VaultCommand(FwCommand.CHECKPASSPHRASE)]
        VaultReply CheckPassphrase(VaultRequest request)
        {
            if (request.Data.Length <= 4 || request.Data.Length > 4 + MasterKeySize)
                throw new ValvavanException(ValvavanErrorCode.ERR_INVALID_PARAMETER);
            CheckMasterKey(request.Data.AsSpan(4).ToArray());
            if (_masterKeyRequired)
            {
                _masterKeyRequired = false;
                SendState();
            }
            return VaultReply.Success();
        }

        [VaultCommand(FwCommand.CHANGEPASS)]
        VaultReply ChangePass(VaultRequest request)
        {
            if (request.Data.Length != 2 * (1 + MasterKeySize) || request.Data[0] != MasterKeySize || request.Data[1 + MasterKeySize] != MasterKeySize)
                throw new ValvavanException(ValvavanErrorCode.ERR_INVALID_PARAMETER);
            CheckMasterKey(request.Slice(1, MasterKeySize));
            _masterKey = request.Slice(2 + MasterKeySize, MasterKeySize);
            return VaultReply.Success();
        }

        [VaultCommand(FwCommand.LOCKDEVICECODE)]
        VaultReply LockDeviceCode(VaultRequest request)
        {
            if (request.Data.Length != MasterKeySize + CodeSize + 1)
                throw new ValvavanException(ValvavanErrorCode.ERR_INVALID_PARAMETER);
            CheckMasterKey(request.Slice(0, MasterKeySize));
            SetUnlockCode(request.Slice(MasterKeySize, CodeSize), request.Data[MasterKeySize + CodeSize]);
            _lockedByCode = true;
            SendState();
            return VaultReply.Success();
        }

        [VaultCommand(FwCommand.UNLOCKDEVICECODE)]
        VaultReply UnlockDeviceCode(VaultRequest request)
        {
            if (request.Data.Length != CodeSize)
                throw new ValvavanException(ValvavanErrorCode.ERR_INVALID_PARAMETER);
            RequireLinked();
            if (!_lockedByCode)
                return VaultReply.Success();
            if (!_canUnlock)
                throw new ValvavanException(ValvavanErrorCode.ERR_DEVICE_LOCKED_BY_CODE);

            if (!CryptographicOperations.FixedTimeEquals(_unlockCode, request.Data))
            {
                _unlockAttemptsRemain--;
                _canUnlock = _unlockAttemptsRemain > 0;
                SendState();
                throw new ValvavanException(_canUnlock ? ValvavanErrorCode.ERR_KEY_WRONG : ValvavanErrorCode.ERR_DEVICE_LOCKED_BY_CODE);
            }

            _lockedByCode = false;
            _unlockAttemptsRemain = _unlockAttempts;
            SendState();
            return VaultReply.Success();
        }

        [VaultCommand(FwCommand.UNLOCK)]
        VaultReply Unlock(VaultRequest request)
        {
            if (request.Data.Length != MasterKeySize)
                throw new ValvavanException(ValvavanErrorCode.ERR_INVALID_PARAMETER);
            CheckMasterKey(request.Data);
            _lockedByCode = false;
            _lockedByPin = false;
            _canUnlock = _unlockCode != null;
            _unlockAttemptsRemain = _unlockAttempts;
            _pinAttemptsRemain = PinMaxTries;
            SendState();
            return VaultReply.Success();
        }

        [VaultCommand(FwCommand.WIPE)]
        VaultReply Wipe(VaultRequest request)
        {
            if (request.Data.Length != MasterKeySize)
                throw new ValvavanException(ValvavanErrorCode.ERR_INVALID_PARAMETER);
            CheckMasterKey(request.Data);

            int wipe = ++_wipeRequest;
            _wipePending = true;
            _wipeChannel = request.Channel;
            _buttonRequired = true;
            SendState();
            _ = Task.Delay(TimeSpan.FromSeconds(WipeConfirmSeconds)).ContinueWith(_ => Post(() =>
            {
                if (_wipePending && _wipeRequest == wipe)
                    EndWipe(FwWipeStatus.WIPE_TIMEOUT);
            }));
            return VaultReply.Success();
        }

        /// <summary>The button press a waiting wipe asks for: short presses wipe, long ones keep everything.</summary>
        void ConfirmWipe(ButtonPressCode code)
        {
            if (!_wipePending)
                return;
            if (code >= ButtonPressCode.Long)
            {
                EndWipe(FwWipeStatus.WIPE_BUTTON_CANCEL);
                return;
            }

            _masterKey = null;
            _masterKeyRequired = false;
            _pin = null;
            _pinRequired = false;
            _newPinRequired = false;
            _lockedByPin = false;
            _lockedByCode = false;
            _canUnlock = false;
            _unlockCode = null;
            _unlockAttempts = 0;
            _unlockAttemptsRemain = 0;
            Array.Clear(_accessProfile);
            _masterKeyPeriod = _pinPeriod = _buttonPeriod = 0;
            _pinMaxTries = null;
            _minPinLength = Options.MinPinLength;
            _pinAttemptsRemain = PinMaxTries;
            _tables.Clear();
            _storageGarbage = 0;
            EndWipe(FwWipeStatus.WIPE_OK);
            StorageChanged();
        }

        void EndWipe(FwWipeStatus status)
        {
            _wipePending = false;
            _buttonRequired = false;
            SendSpecial(FwControlCommand.WIPE, (byte)(_wipeChannel << 5), (byte)status);
            SendState();
        }

        /// <summary>A new session (power on) asks again for what the access profile requires at its start.</summary>
        partial void OnPowerOff()
        {
            _masterKeyRequired = _masterKey != null && MasterKeyReq != 0;
            _buttonRequired = ButtonReq != 0;
        }

        void SetUnlockCode(byte[] code, byte attempts)
        {
            int length = UsedLength(code);
            if (length < 6 || attempts < 3 || attempts > 15)
                throw new ValvavanException(ValvavanErrorCode.ERR_INVALID_PARAMETER);
            _unlockCode = code;
            _unlockAttempts = attempts;
            _unlockAttemptsRemain = attempts;
            _canUnlock = true;
        }

        void RequireLinked()
        {
            if (_masterKey == null)
                throw new ValvavanException(ValvavanErrorCode.ERR_UNAUTHORIZED);
        }

        /// <summary>Compares a master key (up to 32 bytes, zero-padded) with the vault's.</summary>
        void CheckMasterKey(byte[] key)
        {
            RequireLinked();
            if (key.Length > MasterKeySize || !CryptographicOperations.FixedTimeEquals(Padded(_masterKey, MasterKeySize), Padded(key, MasterKeySize)))
                throw new ValvavanException(ValvavanErrorCode.ERR_KEY_WRONG);
        }
    }
}
