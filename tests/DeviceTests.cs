using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Communication.Security;
using Dasync.Collections;
using Valvavan.SDK.Communication;
using Valvavan.SDK.Communication.BLE;
using Valvavan.SDK.Communication.Command;
using Valvavan.SDK.Communication.Connection;
using Valvavan.SDK.Communication.Device;
using Valvavan.SDK.Communication.Device.Exchange;
using Valvavan.SDK.Communication.Interfaces;
using Valvavan.SDK.Communication.PasswordManager;
using Valvavan.SDK.Communication.Remote;
using Valvavan.SDK.Communication.Security.Cryptolib_2;
using Valvavan.SDK.Communication.Utils;
using Valvavan.Stubs.Vault;
using Xunit;

namespace Valvavan.Tests
{
    // J1, J2, J3, J7, J10, J12: DeviceManager / ConnectionManagersCoordinator -> Device -> CommandSender -> Cryptolib2
    // (stubs/native libValvavanService) -> the vault stand-in (stubs/Vault).
    [Collection(VaultCollection)]
    public class DeviceTests
    {
        /// <summary>Tests that drive a vault run one after the other.</summary>
        public const string VaultCollection = "Vault";
        const int Timeout = 5000;
        const byte Accounts = (byte)StorageTable.Accounts;
        static readonly byte[] MasterKey = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();

        internal static async Task<(Vault Vault, DeviceManager Devices, IDevice Device)> Connect(VaultOptions options = null)
        {
            var vault = new Vault(options ?? new VaultOptions { MasterKey = MasterKey });
            var coordinator = new ConnectionManagersCoordinator();
            coordinator.AddConnectionManager(new VaultConnectionManager(vault));
            var devices = new DeviceManager(coordinator, null);
            coordinator.Start();
            var device = Assert.Single(devices.Devices);
            Assert.True(await device.WaitInitialization(Timeout, CancellationToken.None));
            return (vault, devices, device);
        }

        internal static async Task<ValvavanErrorCode> Fails(Func<Task> action) => (await Assert.ThrowsAsync<ValvavanException>(action)).ErrorCode;

        static Task<ushort[]> Keys(Dasync.Collections.IAsyncEnumerable<StorageRecord> records) => records.Select(r => r.Key).ToArrayAsync();

        [Fact]
        public async Task J1_ConnectInitializeDisconnectRemoveAndUnbond()
        {
            var vault = new Vault(new VaultOptions { SerialNo = "VV2024000042", MasterKey = MasterKey, Curve = Curve.ECC_CURVE_SECP256k1, Battery = 77 });
            var manager = new VaultConnectionManager(vault);
            var coordinator = new ConnectionManagersCoordinator();
            coordinator.AddConnectionManager(manager);
            var devices = new DeviceManager(coordinator, null);
            var added = new List<IDevice>();
            var removed = new List<IDevice>();
            devices.DeviceAdded += (s, e) => added.Add(e.Device);
            devices.DeviceRemoved += (s, e) => removed.Add(e.Device);

            coordinator.Start();
            var device = Assert.Single(added);
            Assert.True(await device.WaitInitialization(Timeout, CancellationToken.None));
            Assert.True(vault.IsChannelVerified(1));
            Assert.Equal(("VV2024000042", new Version(4, 2, 34), new Version(1, 3, 2), 0x10000u, 0x10000u, (sbyte)77, (byte)Curve.ECC_CURVE_SECP256k1),
                (device.SerialNo, device.FirmwareVersion, device.BootloaderVersion, device.StorageTotalSize, device.StorageFreeSize, device.Battery, device.EccCurve));
            Assert.True(device.AccessLevel.IsAllOk && device.IsAuthorized);

            // an id that no manager knows gives no device
            Assert.Null(await devices.Connect(new ConnectionId("usb#unknown", manager.Id)));

            await devices.Disconnect(device.DeviceConnection);
            Assert.False(device.IsConnected || device.IsInitialized || vault.IsChannelVerified(1));
            Assert.Equal(ValvavanErrorCode.BleConnectionNotConnected, await Fails(() => device.Ping("x")));

            Assert.Same(device, await devices.Connect(vault.Connection.ConnectionId));
            Assert.True(await device.WaitInitialization(Timeout, CancellationToken.None) && device.IsAuthorized);

            await devices.RemoveConnection(device.DeviceConnection);
            Assert.Same(device, Assert.Single(removed));
            Assert.Empty(devices.Devices);

            await devices.DeleteBond(vault.Connection.ConnectionId);
            Assert.Null(await devices.Connect(vault.Connection.ConnectionId));
        }

        [Fact]
        public async Task J2_StorageRecordsRfidAndUnlockAccountKeys()
        {
            var (_, _, device) = await Connect();
            var alpha = await device.WriteStorage(Accounts, 0, "alpha@example.com");
            var beta = await device.WriteStorage(Accounts, 0, "Beta".ToCharArray());
            Assert.Equal(alpha + 1, beta);
            Assert.Equal(7, await device.WriteStorage(Accounts, 7, new byte[] { 0x34, 0x12, 0x02, 0x01 }));
            var batch = Enumerable.Range(20, 12).Select(i => new StorageRecord { Key = (ushort)i, Data = new[] { (byte)i } }).ToArray();
            Assert.Equal(batch.Select(r => r.Key), await device.WriteStorage(Accounts, batch));

            Assert.Equal("alpha@example.com", await device.ReadStorageAsString(Accounts, alpha));
            Assert.Equal(0x1234, await device.ReadStorageAsUInt16(Accounts, 7));
            Assert.Equal(0x01021234u, await device.ReadStorageAsUInt32(Accounts, 7));
            Assert.Null(await device.ReadStorage(Accounts, 999));
            Assert.Null(await device.ReadStorageAsString(Accounts, 999));
            Assert.Equal(0u, await device.ReadStorageAsUInt32(Accounts, 999));

            // 15 records in pages of 4
            Assert.Equal(new ushort[] { alpha, beta, 7 }.Concat(batch.Select(r => r.Key)).OrderBy(k => k), await Keys(device.EnumRecordsAsync(Accounts, 0, 4)));
            Assert.Equal(new[] { beta }, await Keys(device.LookupRecordsAsync(Accounts, Encoding.UTF8.GetBytes("Be"))));
            Assert.Equal(new[] { alpha }, await Keys(device.SubstringAsync(Accounts, "EXAMPLE", offset: 5)));
            Assert.Empty(await Keys(device.SubstringAsync(Accounts, "alpha", offset: 5)));

            await device.DeleteStorage(Accounts, alpha);
            await device.DeleteStorage(Accounts, new ushort[] { beta, 7 });
            Assert.Null(await device.ReadStorage(Accounts, beta));
            Assert.Equal(12, (await Keys(device.EnumRecordsAsync(Accounts))).Length);
            await device.DeleteStorageTable(Accounts);
            Assert.Empty(await Keys(device.EnumRecordsAsync(Accounts)));

            await device.AddOrUpdateRFIDRecord(new RFIDRecord { Id = 1, Data = new byte[] { 1, 2, 3 } });
            await device.AddOrUpdateRFIDRecord(new RFIDRecord { Id = 2, Data = new byte[] { 9, 8, 7, 6, 5, 0 } });
            await Assert.ThrowsAsync<ArgumentException>(() => device.AddOrUpdateRFIDRecord(new RFIDRecord { Id = 3, Data = new byte[] { 1, 2, 3, 4, 5, 6 } }));
            Assert.Equal(new[] { new byte[] { 1, 2, 3, 0, 0 }, new byte[] { 9, 8, 7, 6, 5 } }, (await device.ReadRFIDRecords()).Select(r => r.Data));
            await device.DeleteRFIDRecord(1);
            Assert.Equal((ushort)2, Assert.Single(await device.ReadRFIDRecords()).Id);

            Assert.Empty(await UnlockAccountsKeysUtils.GetUnlockAccountsKeys(device));
            await device.WriteStorage((byte)StorageTable.Config, 1, "12\n40\nbad");
            Assert.Equal(new ushort[] { 12, 40, 0 }, await UnlockAccountsKeysUtils.GetUnlockAccountsKeys(device));
        }

        [Fact]
        public async Task J3_OtpFollowsTheVaultClock()
        {
            var (vault, _, device) = await Connect();
            var secret = Enumerable.Range(100, 20).Select(i => (byte)i).ToArray();
            const byte otp = (byte)StorageTable.OtpSecrets;
            var key6 = await device.WriteStorage(otp, 0, OtpUtils.ConvertOtpSecretToOtpRecord(secret, new OtpFlags { HashAlgorithm = HashAlgoritmCode.Sha1 }));
            var key8 = await device.WriteStorage(otp, 0, OtpUtils.ConvertOtpSecretToOtpRecord(secret, new OtpFlags { IsEightDigits = true }));
            var legacy = await device.WriteStorage(otp, 0, OtpUtils.ConvertOtpSecretToOtpRecordLegacy(secret));

            foreach (var time in new[] { new DateTime(2031, 5, 6, 7, 8, 1, DateTimeKind.Utc), new DateTime(2019, 1, 2, 3, 4, 31, DateTimeKind.Utc) })
            {
                await device.SetDateTime(time);
                Assert.InRange(vault.Clock - time, TimeSpan.Zero, TimeSpan.FromSeconds(10));
                long step = time.ConvertToUnixTime() / 30;
                using var hotp6 = new Hotp(secret);
                using var hotp8 = new Hotp(secret, 8);
                Assert.Equal(hotp6.GenerateCode(step), Encoding.ASCII.GetString((await device.GetOtp(otp, key6)).Otp));
                Assert.Equal(hotp8.GenerateCode(step), Encoding.ASCII.GetString((await device.GetOtp(otp, key8)).Otp));
                Assert.Equal(hotp6.GenerateCode(step), Encoding.ASCII.GetString((await device.GetOtp(otp, legacy)).Otp));
            }

            Assert.Equal(ValvavanErrorCode.ERR_NO_DATA, await Fails(() => device.GetOtp(otp, 999)));
            var plain = await device.WriteStorage(otp, 0, "not an otp record");
            Assert.Equal(ValvavanErrorCode.ERR_INVALID_PARAMETER, await Fails(() => device.GetOtp(otp, plain)));
        }

        [Fact]
        public async Task J7_StatePacketsUpdateTheDevice()
        {
            var (vault, _, device) = await Connect(new VaultOptions { MasterKey = MasterKey, Pin = new byte[] { 1, 2, 3, 4 } });
            var battery = new List<sbyte>();
            var proximity = new List<double>();
            var access = new List<AccessLevel>();
            int modified = 0;
            device.BatteryChanged += (s, b) => battery.Add(b);
            device.ProximityChanged += (s, p) => proximity.Add(p);
            device.AccessLevelChanged += (s, a) => access.Add(a);
            device.StorageModified += (s, e) => modified++;

            await vault.ChangeConditions(battery: 35, rssi: -65, otherConnections: 2);
            await vault.ChangeConditions(battery: 20);
            Assert.Equal(new sbyte[] { 35, 20 }, battery);
            Assert.Equal(new[] { BleUtils.RssiToProximity(-65) }, proximity);
            Assert.Equal(((sbyte)20, BleUtils.RssiToProximity(-65), (sbyte)2), (device.Battery, device.Proximity, ((Device)device).OtherConnections));

            var counter = device.StorageUpdateCounter;
            await device.WriteStorage(Accounts, 1, "x");
            await device.DeleteStorage(Accounts, 1);
            Assert.Equal((counter + 2, 2), (device.StorageUpdateCounter, modified));

            // the vault asks for the PIN again after a logout and says so in a state packet
            await device.ResetAuthorization();
            Assert.True(Assert.Single(access).IsPinRequired);
            Assert.False(device.IsAuthorized);
            Assert.Equal(ValvavanErrorCode.ERR_PIN_REQ, await Fails(() => device.ReadStorage(Accounts, 1)));
        }

        [Fact]
        public async Task J10_Maintenance()
        {
            var (vault, _, device) = await Connect(new VaultOptions { MasterKey = MasterKey, FirmwareVersion = new Version(4, 2, 33) });
            Assert.Equal("ping", (await device.Ping("ping")).Data);
            Assert.Equal("AB", (await device.Ping(new byte[] { 0x41, 0x42 })).Data);

            var log = await device.FetchLog();
            Assert.Equal(0x9DACB800u, DeviceLogParser.BinToUint32(log, 0) & 0xFFFFFF00);
            await device.ClearLog();
            Assert.Empty(await device.FetchLog());

            Assert.Equal(2, new[] { await device.GenerateRandomData(32), await device.GenerateRandomData(32) }.Distinct(new ByteArrays()).Count());
            Assert.Equal(100, (await device.GenerateRandomData(100)).Length);
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => device.GenerateRandomData(0));

            var time = new DateTime(2030, 3, 4, 5, 6, 7, DateTimeKind.Utc);
            await device.SetDateTime(time);
            await device.RefreshDeviceInfo();
            Assert.InRange(device.DeviceTime.ToUniversalTime() - time, TimeSpan.Zero, TimeSpan.FromSeconds(10));

            await device.ResetAuthorization();
            Assert.True(device.AccessLevel.IsAllOk);

            // deleted records keep their flash space until garbage collection
            await device.WriteStorage(Accounts, 1, new byte[1000]);
            await device.DeleteStorage(Accounts, 1);
            await device.RefreshDeviceInfo();
            Assert.Equal(0x10000u - 1004, device.StorageFreeSize);
            await device.ForceCollectGarbage();
            await device.RefreshDeviceInfo();
            Assert.Equal(0x10000u, device.StorageFreeSize);

            Assert.True(device.CheckIfCommandAvailable(nameof(IDevice.ResetAuthorization)));
            Assert.False(device.CheckIfCommandAvailable(nameof(IDevice.GenerateRandomData)));
            Assert.True(device.CheckIfCommandAvailable(nameof(IDevice.FetchLog)));
            Assert.Throws<ArgumentException>(() => device.CheckIfCommandAvailable("Reboot"));
            Assert.Equal("Valvavan Key 4.1", device.GetDeviceModelName());
        }

        [Fact]
        public async Task J12_ChannelsAndRemoteProxy()
        {
            var (vault, devices, device) = await Connect();
            Assert.Equal(new byte[] { 2, 3, 5, 6 }, devices.GetAvailableChannels(device));

            var second = devices.AddDeviceChannel(device, 2);
            await second.VerifyAndInitialize();
            Assert.True(second.IsInitialized && vault.IsChannelVerified(2));
            Assert.Equal("on two", (await second.Ping("on two")).Data);
            Assert.Equal(ValvavanErrorCode.ChannelAlreadyExists, Assert.Throws<ValvavanException>(() => devices.AddDeviceChannel(device, 2)).ErrorCode);
            Assert.Equal(new byte[] { 3, 5, 6 }, devices.GetAvailableChannels(device));
            Assert.Throws<ArgumentException>(() => devices.RemoveDeviceChannel(device));
            devices.RemoveDeviceChannel(second);
            Assert.Same(device, Assert.Single(devices.Devices));

            // the remote end runs its own channel 3 through the proxy; the vault sees the relayed messages
            var proxy = (RemoteDeviceProxy)devices.AddDeviceChannelProxy(new RemoteDeviceProxy((Device)device, null), device, 3);
            var nonce = Enumerable.Range(0, 32).Select(i => (byte)(i * 7)).ToArray();
            var verify = await proxy.SendCommandAndWaitResponseAsync(Relay(3, FwCommand.VERIFY, new[] { device.EccCurve }.Concat(nonce).ToArray()), Timeout);
            Assert.Equal(Message(FwCommand.VERIFYREPLY, nonce), verify.Data);
            var ping = Relay(3, FwCommand.PING, Encoding.UTF8.GetBytes("remote"));
            Assert.Equal(Message(FwCommand.PINGREPLY, Encoding.UTF8.GetBytes("remote")), (await proxy.SendCommandAndWaitResponseAsync(ping, Timeout)).Data);

            await proxy.SendControlCommand(new ControlCommand(BleCommandHelper.GetResetPacket(3).Data));
            Assert.False(vault.IsChannelVerified(3));
            Assert.Equal(Message((FwCommand)(int)ValvavanErrorCode.ERR_ENCRYPTION_REQ, new byte[0]), (await proxy.SendCommandAndWaitResponseAsync(ping, Timeout)).Data);
            Assert.True(vault.IsChannelVerified(1));
        }

        [Fact]
        public async Task VaultEnforcesLinkPinAndMessageSize()
        {
            var (_, _, unlinked) = await Connect(new VaultOptions());
            Assert.True(unlinked.AccessLevel.IsLinkRequired);
            Assert.False(unlinked.IsAuthorized);
            Assert.Equal(ValvavanErrorCode.ERR_UNAUTHORIZED, await Fails(() => unlinked.WriteStorage(Accounts, 1, "x")));

            // switching the vault off ends the session: on again, the host initializes it anew and the PIN is required
            var (vault, _, device) = await Connect(new VaultOptions { MasterKey = MasterKey, Pin = new byte[] { 4, 3, 2, 1 } });
            await device.WriteStorage(Accounts, 1, "x");
            await vault.PowerOff();
            Assert.False(device.IsConnected);
            await vault.PowerOn();
            Assert.True(await device.WaitInitialization(Timeout, CancellationToken.None));
            Assert.True(device.AccessLevel.IsPinRequired);
            Assert.Equal(ValvavanErrorCode.ERR_PIN_REQ, await Fails(() => device.ReadStorage(Accounts, 1)));

            var (_, _, other) = await Connect();
            Assert.Equal(ValvavanErrorCode.ERR_MESSAGE_TOO_LONG, await Fails(() => other.WriteStorage(Accounts, 1, new byte[other.MaxMessageSize])));
            Assert.Equal(ValvavanErrorCode.ERR_INVALID_PARAMETER, await Fails(() => other.GenerateRandomData(other.MaxMessageSize)));
        }

        /// <summary>Remote buffer for the channel library's relay: the channel, then the message.</summary>
        static RemoteCommand Relay(byte channel, FwCommand id, byte[] data) => new RemoteCommand(new[] { channel }.Concat(Message(id, data)).ToArray());

        static byte[] Message(FwCommand id, byte[] data) =>
            new[] { (byte)((int)id >> 8), (byte)id, (byte)data.Length, (byte)(data.Length >> 8) }.Concat(data).ToArray();

        sealed class ByteArrays : IEqualityComparer<byte[]>
        {
            public bool Equals(byte[] x, byte[] y) => x.SequenceEqual(y);
            public int GetHashCode(byte[] obj) => obj.Length;
        }
    }
}
