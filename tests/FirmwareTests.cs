using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Valvavan.SDK.Communication;
using Valvavan.SDK.Communication.Device;
using Valvavan.SDK.Communication.FW;
using Valvavan.SDK.Communication.LongOperations;
using Xunit;

namespace Valvavan.Tests
{
    // J11: FirmwareImageUploader.EnterBoot (SwitchToBoot, DeviceManager reconnect) and Run over BootCommandSender to the
    // vault stand-in's bootloader.
    [Collection(DeviceTests.VaultCollection)]
    public class FirmwareTests
    {
        const int Magic = 0x02554644;
        const int HeaderSize = 48;

        /// <summary>One image as Run sends it: IV, 1 KiB blocks, a 128-byte signature over IV and blocks.</summary>
        static byte[] Image(RSA key, int blocks)
        {
            var data = RandomNumberGenerator.GetBytes(16 + blocks * 1024);
            return data.Concat(key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)).ToArray();
        }

        /// <summary>Image file: header (magic; boot offset, size at 32; application offset, size at 40), images, 1040-byte tail.</summary>
        static string ImageFile(int magic, byte[] boot, byte[] app)
        {
            var header = new byte[HeaderSize];
            BitConverter.GetBytes(magic).CopyTo(header, 0);
            new[] { HeaderSize, boot.Length, HeaderSize + boot.Length, app.Length }.SelectMany(BitConverter.GetBytes).ToArray().CopyTo(header, 32);
            var path = Path.GetTempFileName();
            File.WriteAllBytes(path, header.Concat(boot).Concat(app).Concat(new byte[1024 + 16]).ToArray());
            return path;
        }

        [Fact]
        public async Task J11_EnterBootAndWriteApplicationAndBootImages()
        {
            using var key = RSA.Create(1024);
            var (vault, devices, device) = await DeviceTests.Connect();
            vault.ImageKey = key;
            var (boot, app) = (Image(key, 1), Image(key, 3));
            var progress = new LongOperation(1);
            FirmwareImageUploader Uploader(string file) => new FirmwareImageUploader(file, devices, (Device)device, progress, null);
            var uploader = Uploader(ImageFile(Magic, boot, app));

            await uploader.EnterBoot();
            Assert.True(device.IsBoot && device.IsInitialized);
            // the first page arrives damaged: the vault rejects the block's CRC and the uploader sends the block again
            await vault.DisturbBootTransfer();
            await uploader.Run(false);
            Assert.Equal((100d, false), (progress.Progress, progress.IsRunning));
            Assert.Equal(app[16..^128], vault.FlashedImage);

            // the vault is back in its application; the boot image goes the same way
            await devices.Connect(device.DeviceConnection.Connection.ConnectionId);
            Assert.True(await device.WaitInitialization(5000, CancellationToken.None));
            Assert.False(device.IsBoot);
            await uploader.EnterBoot();
            await uploader.Run(true);
            Assert.Equal(boot[16..^128], vault.FlashedImage);

            // a line so noisy that every block's CRC is wrong: the update fails instead of sending the block for ever
            await devices.Connect(device.DeviceConnection.Connection.ConnectionId);
            Assert.True(await device.WaitInitialization(5000, CancellationToken.None));
            await uploader.EnterBoot();
            await vault.DisturbBootTransfer(int.MaxValue);
            Assert.Equal(ValvavanErrorCode.BOOT_STATUS_CRC_ERROR, await DeviceTests.Fails(() => uploader.Run(false).WaitAsync(TimeSpan.FromSeconds(30))));

            Assert.Equal(ValvavanErrorCode.FwUpdateBootBadImageFile, await DeviceTests.Fails(() => Uploader(ImageFile(0x02554645, boot, app)).Run(false)));
            Assert.Equal(ValvavanErrorCode.FwUpdateNoBootInImage, await DeviceTests.Fails(() => Uploader(ImageFile(Magic, new byte[0], app)).Run(true)));
        }
    }
}
