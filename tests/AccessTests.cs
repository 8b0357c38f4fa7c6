using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Valvavan.SDK.Communication;
using Valvavan.SDK.Communication.Device;
using Valvavan.SDK.Communication.Tasks;
using Valvavan.Stubs.Vault;
using Xunit;
using static Valvavan.Tests.DeviceTests;
using E = Valvavan.SDK.Communication.ValvavanErrorCode;

namespace Valvavan.Tests
{
    // J4, J5, J6, J8: ConnectionManagersCoordinator / DeviceManager -> Device -> the vault stand-in's PIN, master key,
    // button and licence rules.
    [Collection(DeviceTests.VaultCollection)]
    public class AccessTests
    {
        const int Timeout = 5000;
        const byte Accounts = (byte)StorageTable.Accounts;
        static readonly byte[] MasterKey = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
        static readonly byte[] OtherKey = Enumerable.Range(101, 32).Select(i => (byte)i).ToArray();

        static byte[] Pin(string digits) => Encoding.ASCII.GetBytes(digits);

        [Fact]
        public async Task J4_SetChangeAndEnterPin()
        {
            var (_, _, device) = await Connect();
            await device.Access(DateTime.UtcNow, MasterKey, new AccessParams { Pin_Connect = true, PinMinLength = 4, PinMaxTries = 3 });
            Assert.True(device.AccessLevel.IsNewPinRequired && !device.IsAuthorized);
            Assert.Equal(E.ERR_PIN_NOT_SET, await Fails(() => device.ReadStorage(Accounts, 1)));

            Assert.Equal(E.ERR_PIN_TOO_SHORT, await device.SetPin(Pin("123")));
            Assert.Equal(E.Ok, await device.SetPin(Pin("1234")));
            Assert.True(device.AccessLevel.IsAllOk && device.IsAuthorized);
            Assert.Equal(E.ERR_PIN_WRONG, await device.ChangePin(Pin("5678"), Pin("4321")));
            Assert.Equal(2, device.PinAttemptsRemain);
            Assert.Equal(E.Ok, await device.ChangePin(Pin("5678"), Pin("1234")));

            await device.ResetAuthorization();
            Assert.Equal(E.ERR_PIN_WRONG, await device.EnterPin(Pin("1234")));
            Assert.Equal(E.Ok, await device.EnterPin(Pin("5678")));
            Assert.Equal((3, true), (device.PinAttemptsRemain, device.IsAuthorized));

            Assert.Equal(E.Ok, await device.ResetPin(MasterKey));
            Assert.False(device.IsAuthorized);
            Assert.Equal(E.Ok, await device.SetPin(Pin("2468")));
            Assert.True(device.IsAuthorized);
        }

        [Fact]
        public async Task WrongPinsLockTheVaultAndTheMasterKeySetsOrResetsThePin()
        {
            var (_, _, device) = await Connect(new VaultOptions { MasterKey = MasterKey, Pin = Pin("2580"), PinAttempts = 2 });
            await device.ResetAuthorization();
            Assert.Equal(E.ERR_PIN_WRONG, await device.EnterPin(Pin("0000")));
            Assert.Equal(1, device.PinAttemptsRemain);
            Assert.Equal(E.ERR_DEVICE_LOCKED_BY_PIN, await device.EnterPin(Pin("0000")));
            Assert.True(device.AccessLevel.IsLocked);
            Assert.Equal(E.ERR_DEVICE_LOCKED_BY_PIN, await device.EnterPin(Pin("2580")));

            Assert.Equal(E.ERR_KEY_WRONG, await Fails(() => device.ForceSetPin(Pin("1357"), OtherKey)));
            Assert.Equal(E.ERR_PIN_TOO_SHORT, await device.ForceSetPin(Pin("13"), MasterKey));
            Assert.Equal(E.Ok, await device.ForceSetPin(Pin("1357"), MasterKey));
            Assert.True(device.AccessLevel.IsAllOk);
            Assert.Equal(2, device.PinAttemptsRemain);

            Assert.Equal(E.ERR_KEY_WRONG, await Fails(() => device.ResetPin(OtherKey)));
            Assert.Equal(E.Ok, await device.ResetPin(MasterKey));
            Assert.True(device.AccessLevel.IsNewPinRequired);
            Assert.Equal(E.ERR_PIN_NOT_SET, await Fails(() => device.EnterPin(Pin("1357"))));
            Assert.Equal(E.Ok, await device.SetPin(Pin("8642")));
            Assert.True(device.AccessLevel.IsAllOk);
        }

        [Fact]
        public async Task ChangePinUsesSetPinBeforeFirmware3_6_12()
        {
            var (_, _, older) = await Connect(new VaultOptions { MasterKey = MasterKey, Pin = Pin("1111"), FirmwareVersion = new Version(3, 6, 11) });
            Assert.Equal(E.ERR_PIN_WRONG, await older.ChangePin(Pin("2222"), Pin("9999")));
            Assert.Equal(E.Ok, await older.ChangePin(Pin("2222"), Pin("1111")));
            await older.ResetAuthorization();
            Assert.Equal(E.Ok, await older.EnterPin(Pin("2222")));

            // from 3.6.12 on SETPIN only sets a first PIN and CHANGEPIN changes it
            var (_, _, newer) = await Connect(new VaultOptions { MasterKey = MasterKey, Pin = Pin("1111"), FirmwareVersion = new Version(3, 6, 12) });
            Assert.Equal(E.ERR_UNSUPPORTED, await Fails(() => newer.SetPin(Pin("2222"), Pin("1111"))));
            Assert.Equal(E.Ok, await newer.ChangePin(Pin("2222"), Pin("1111")));
        }

        [Fact]
        public async Task J5_LinkAccessProfileAndPassphrase()
        {
            var (vault, _, device) = await Connect(new VaultOptions());
            Assert.True(device.AccessLevel.IsLinkRequired);
            await Assert.ThrowsAsync<ArgumentException>(() => device.Link(MasterKey, Pin("12345"), 5));
            await device.Link(MasterKey, Pin("123456"), 5, Pin("2468"));
            Assert.True(device.AccessLevel.IsAllOk);
            Assert.Equal(E.ERR_ALREADY_INITIALIZED, await Fails(() => device.Link(OtherKey, Pin("123456"), 5)));

            var profile = new AccessParams
            {
                MasterKey_Connect = true, Pin_Bond = true, Pin_Channel = true, PinMinLength = 6, PinMaxTries = 7,
                MasterKeyExpirationPeriod = 86400, PinExpirationPeriod = 600, ButtonExpirationPeriod = 30,
            };
            Assert.Equal(E.ERR_KEY_WRONG, await Fails(() => device.Access(DateTime.UtcNow, OtherKey, profile)));
            await device.Access(DateTime.UtcNow, MasterKey, profile);
            Assert.Equivalent(profile, (await device.GetAccessProfile()).AccessParams, strict: true);

            Assert.Equal(E.ERR_KEY_WRONG, await device.ChangePassphrase(OtherKey, OtherKey));
            Assert.Equal(E.Ok, await device.ChangePassphrase(MasterKey, OtherKey));
            Assert.Equal(E.ERR_KEY_WRONG, await Fails(() => device.CheckPassphrase(MasterKey)));

            // switched on again, the vault asks for the master key (the profile wants it at connect) and the PIN
            await vault.PowerOff();
            await vault.PowerOn();
            Assert.True(await device.WaitInitialization(Timeout, CancellationToken.None));
            Assert.True(device.AccessLevel.IsMasterKeyRequired);
            var waiting = new WaitMasterKeyProc(device).Run(Timeout, CancellationToken.None);
            Assert.False(waiting.IsCompleted);
            await device.CheckPassphrase(OtherKey);
            Assert.True(await waiting);
            Assert.Equal(E.Ok, await device.EnterPin(Pin("2468")));
            Assert.True(device.IsAuthorized);
        }

        [Fact]
        public async Task LockByCodeCountsWrongCodesAndTheMasterKeyUnlocks()
        {
            var (_, _, device) = await Connect();
            Assert.Equal(E.ERR_KEY_WRONG, await Fails(() => device.LockDeviceCode(OtherKey, Pin("246810"), 3)));
            await device.LockDeviceCode(MasterKey, Pin("246810"), 3);
            Assert.True(device.AccessLevel.IsLocked);
            Assert.Equal(E.ERR_DEVICE_LOCKED_BY_CODE, await Fails(() => device.ReadStorage(Accounts, 1)));
            Assert.Equal(E.ERR_KEY_WRONG, await Fails(() => device.UnlockDeviceCode(Pin("000000"))));
            await device.UnlockDeviceCode(Pin("246810"));
            Assert.True(device.AccessLevel.IsAllOk);

            // with every attempt spent even the right code is refused; the master key unlocks
            await device.LockDeviceCode(MasterKey, Pin("135790"), 3);
            var errors = new List<E>();
            for (int i = 0; i < 3; i++)
                errors.Add(await Fails(() => device.UnlockDeviceCode(Pin("999999"))));
            Assert.Equal(new[] { E.ERR_KEY_WRONG, E.ERR_KEY_WRONG, E.ERR_DEVICE_LOCKED_BY_CODE }, errors);
            Assert.Equal(E.ERR_DEVICE_LOCKED_BY_CODE, await Fails(() => device.UnlockDeviceCode(Pin("135790"))));
            await device.RefreshDeviceInfo();
            Assert.Equal((true, false, (byte)0), (device.IsLockedByCode, device.IsCanUnlock, device.UnlockAttemptsRemain));
            Assert.Equal(E.ERR_KEY_WRONG, await Fails(() => device.Unlock(OtherKey)));
            await device.Unlock(MasterKey);
            Assert.True(device.AccessLevel.IsAllOk);
        }

        [Fact]
        public async Task WipeWaitsForTheButtonAndClearsTheVault()
        {
            var (vault, _, device) = await Connect(new VaultOptions { MasterKey = MasterKey, Pin = Pin("1234") });
            await device.WriteStorage(Accounts, 1, "secret");
            var wiped = new List<FwWipeStatus>();
            device.WipeFinished += (s, e) => wiped.Add(e.Status);

            Assert.Equal(E.ERR_KEY_WRONG, await Fails(() => device.Wipe(OtherKey)));
            await device.Wipe(MasterKey);
            Assert.True(device.AccessLevel.IsButtonRequired);
            await vault.PressButton(ButtonPressCode.Long);
            Assert.Equal("secret", await device.ReadStorageAsString(Accounts, 1));
            await device.Wipe(MasterKey);
            await vault.PressButton();
            Assert.Equal(new[] { FwWipeStatus.WIPE_BUTTON_CANCEL, FwWipeStatus.WIPE_OK }, wiped);

            Assert.True(device.AccessLevel.IsLinkRequired);
            await device.Link(OtherKey, Pin("654321"), 3);
            Assert.True(device.AccessLevel.IsAllOk);
            Assert.Null(await device.ReadStorage(Accounts, 1));
        }

        [Fact]
        public async Task J6_ButtonConfirmation()
        {
            var (vault, _, device) = await Connect();
            var presses = new List<ButtonPressCode>();
            device.ButtonPressed += (s, code) => presses.Add(code);
            await device.Confirm(30);
            Assert.True(device.AccessLevel.IsButtonRequired);
            Assert.Equal(E.ERR_BUTTON_REQ, await Fails(() => device.ReadStorage(Accounts, 1)));

            var asked = new TaskCompletionSource();
            device.DeviceStateChanged += (s, e) => asked.TrySetResult();
            var waiting = device.WaitButtonConfirmation(Timeout, CancellationToken.None);
            await asked.Task;
            await vault.PressButton(ButtonPressCode.Double);
            Assert.True(await waiting);
            Assert.Equal(new[] { ButtonPressCode.Double }, presses);
            Assert.True(device.AccessLevel.IsAllOk);
        }

        [Fact]
        public async Task ButtonRequestsEndWithoutAPress()
        {
            var (_, _, device) = await Connect();
            await device.Confirm(0);
            // under a second the vault waits without a limit; the host gives up
            Assert.Equal(E.ButtonConfirmationTimeout, await Fails(() => device.WaitButtonConfirmation(300, CancellationToken.None)));

            var cancelled = new TaskCompletionSource();
            device.OperationCancelled += (s, e) => cancelled.TrySetResult();
            await device.Confirm(1);
            await cancelled.Task.WaitAsync(TimeSpan.FromSeconds(3));
            Assert.True(device.AccessLevel.IsButtonRequired);
        }

        [Fact]
        public async Task J8_LicencesAreRefusedAndSlotsStayEmpty()
        {
            var (_, _, device) = await Connect();
            var licence = new byte[128];
            Encoding.ASCII.GetBytes(device.SerialNo).CopyTo(licence, 48);

            Assert.True((await device.QueryLicense(0)).IsEmpty);
            Assert.Equal(E.ERR_INVALID_PARAMETER, await Fails(() => device.QueryLicense(8)));
            Assert.Equal(E.ERR_INVALID_LICENSE, await Fails(() => device.LoadLicense(3, licence)));
            Assert.Equal(E.ERR_INVALID_LICENSE, await Fails(() => device.LoadLicense(licence)));
            Assert.True((await device.QueryLicense(3)).IsEmpty);
            Assert.True((await device.QueryActiveLicense()).IsEmpty);
            Assert.False(device.LicenseInfo.HasAnyLicenses);
        }
    }
}
