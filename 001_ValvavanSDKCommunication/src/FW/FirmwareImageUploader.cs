/*
 * Uploads either the boot part or the application part of a firmware update file to a device
 * through its boot-mode commands, and reports progress through a LongOperation. EnterBoot switches
 * the device into boot mode and reconnects it. Run parses the file header, picks one image and
 * hands it to UpdateImage, which erases, initialises, streams the data in CRC-checked blocks and
 * applies it. Run disconnects the device and marks the operation done on exit, whether or not the
 * upload succeeded.
 */
using Valvavan.SDK.Communication.Device;
using Valvavan.SDK.Communication.LongOperations;
using Valvavan.SDK.Communication.Logging;
using Valvavan.SDK.Communication.Utils;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Valvavan.SDK.Communication.FW
{
    public class FirmwareImageUploader
    {
        const Int32 UPDATE_FILE_MAGIC = 0x02554644;
        const Int32 HEADER_SIZE = 48;
        /// <summary>
        /// SIGN_SIZE is the block length sent per commit, and IV_SIZE is both the IV length and the
        /// transfer page length, so one block is 64 pages.
        /// </summary>
        const Int32 SIGN_SIZE = 1024;
        const Int32 IV_SIZE = 16;
        /// <summary>
        /// Consecutive failed commits of one block at which UpdateImage rethrows.
        /// </summary>
        const Int32 COMMIT_ATTEMPTS = 3;

        readonly Logger _log;
        readonly string _imageFileName;
        readonly Device.Device _device;
        readonly DeviceManager _deviceManager;
        readonly LongOperation _longOperation;

        public FirmwareImageUploader(string imageFileName, 
                                     DeviceManager deviceManager, 
                                     Device.Device device, 
                                     LongOperation longOperation,
                                     ILog log)
        {
            _log = new Logger(nameof(FirmwareImageUploader), log);
            _imageFileName = imageFileName;
            _device = device;
            _deviceManager = deviceManager;
            _longOperation = longOperation;
        }

        /// <summary>
        /// Does nothing when the device already reports boot mode. Otherwise it asks the device to
        /// switch and waits 3 s; if the old connection is still up outside boot mode, it
        /// disconnects it. It then reconnects by the same connection id and waits for
        /// initialisation. Any failure disconnects the device before the exception is rethrown.
        /// </summary>
        public async Task EnterBoot()
        {
            if (!_device.IsBoot)
            {
                CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                try
                {
                    await _device.SwitchToBoot();
                    await Task.Delay(3000);               // 3 sec.
                    if (_device.IsConnected && !_device.IsBoot)
                    {
                        await _deviceManager.Disconnect(_device.DeviceConnection);
                        await Task.Delay(3000);           // 3 sec.
                    }
                    await _deviceManager.Connect(_device.DeviceConnection.Connection.ConnectionId);
                    if (await _device.WaitInitialization(SdkConfig.DeviceInitializationTimeout, cancellationTokenSource.Token) == false)
                        throw new ValvavanException(ValvavanErrorCode.FwUpdateBootConnectFailed);
                }
                catch (Exception ex)
                {
                    await _deviceManager.Disconnect(_device.DeviceConnection);
                    throw;
                }
                finally
                {
                    cancellationTokenSource.Dispose();
                }
            }
        }

        public async Task Run(bool isBoot)
        {
            try
            {
                _longOperation.Start();
                _longOperation.Progress = 0;

                byte[] data = File.ReadAllBytes(_imageFileName);

                Int32 magic = BitConverter.ToInt32(data, 0);
                if (magic != UPDATE_FILE_MAGIC)
                    throw new ValvavanException(ValvavanErrorCode.FwUpdateBootBadImageFile);

                // Header fields used here are 32-bit integers: boot offset at byte 32, boot size
                // at 36, application offset at 40, application size at 44.
                Int32 bootImageSize = BitConverter.ToInt32(data, 36);
                Int32 bootImageOffset = BitConverter.ToInt32(data, 32);

                Int32 appImageSize = BitConverter.ToInt32(data, 44);
                Int32 appImageOffset = BitConverter.ToInt32(data, 40);

                // Both sizes plus the header, signature block and IV must fit within the file
                // length, otherwise the file is rejected.
                if (appImageSize + bootImageSize + HEADER_SIZE + SIGN_SIZE + IV_SIZE > data.Length)
                    throw new ValvavanException(ValvavanErrorCode.FwUpdateBootBadImageFile);

                // A boot update needs a non-empty boot image. An application update with an empty
                // application image sends nothing but still runs the cleanup below.
                if (isBoot)
                {
                    if (bootImageSize > 0)
                    {
                        await UpdateImage(_device, _longOperation, data, bootImageOffset, bootImageSize);
                    }
                    else
                        throw new ValvavanException(ValvavanErrorCode.FwUpdateNoBootInImage);
                }
                else
                {
                    if (appImageSize > 0)
                    {
                        await UpdateImage(_device, _longOperation, data, appImageOffset, appImageSize);
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                // Cleanup errors are caught here so that Done is reached and any upload exception
                // is the one that propagates.
                try
                {
                    if (_device.IsConnected)
                        await _device.BootDisconnect();

                    await _deviceManager.Disconnect(_device.DeviceConnection);
                }
                catch (Exception ex)
                {
                    
                }
                _longOperation.Done();
            }
        }

        /// <summary>
        /// The image holds a 16-byte IV, then size / 1024 full blocks, then a 128-byte tail sent as
        /// eight pages. The erase count rounds up to 4096-byte units; for example, size 10000
        /// erases 3 units.
        /// </summary>
        async Task UpdateImage(Device.Device device, LongOperation longOperation, byte[] data, Int32 offset, Int32 size)
        {
            await device.BootErase((UInt16)((size + 4095) / 4096), 10000);
            byte[] IV = new byte[IV_SIZE];
            Buffer.BlockCopy(data, offset, IV, 0, IV.Length);
            await device.BootInit(IV, 10000);

            byte[] xData = new byte[IV_SIZE];
            UInt16 blockCount = (UInt16)(size / SIGN_SIZE);
            offset += IV_SIZE;

            // Add small delay between Boot Commands if it connected over Matsich USB Controlle
            bool needPause = !device.IsCsrConnection();
            int failedCommits = 0;

            for (UInt16 blockNo = 0; blockNo < blockCount; blockNo++)
            {
                for (byte page = 0; page < SIGN_SIZE / IV_SIZE; page++)
                {
                    Buffer.BlockCopy(data, offset + page * IV_SIZE, xData, 0, IV_SIZE);
                    await device.BootXfer(page, xData);
                    if (needPause)
                        await Task.Delay(1);
                }

                // The CRC covers the same 1024 bytes just transferred.
                UInt16 crc = CalcCrc(data, offset, SIGN_SIZE);
                
                bool partialDataError = false;
                try
                {
                    await device.BootCommit(blockNo, crc, 5000);
                }
                catch (Exception ex)
                {
                    // A block the device keeps refusing ends the update
                    if (++failedCommits >= COMMIT_ATTEMPTS)
                        throw;
                    partialDataError = true;
                }

                // On a failed commit the offset stays put and blockNo steps back, so the same
                // block is resent. At block 0 the UInt16 wraps to 65535, and the loop increment
                // brings it back to 0. For example, progress after block 9 of 20 is 45.
                if (!partialDataError)
                {
                    failedCommits = 0;
                    offset += SIGN_SIZE;
                    longOperation.Progress = (double)blockNo / blockCount * 100;
                }
                else
                    blockNo--;
            }

            for (byte page = 0; page < IV_SIZE / 2; page++)
            {
                Buffer.BlockCopy(data, offset + page * IV_SIZE, xData, 0, IV_SIZE);
                await device.BootXfer(page, xData);
            }

            longOperation.Progress = 99;

            await device.BootApply(blockCount, 10000);

            longOperation.Progress = 100;
        }

        /// <summary>
        /// Byte-wise CRC-16 in the shift-and-xor form of polynomial 0x1021, starting at 0xFFFF with
        /// no final xor. An empty range returns 0xFFFF.
        /// </summary>
        ushort CalcCrc(byte[] buffer, int offset, int size)
        {
            ushort crc = 0xFFFF;

            for (int i = offset; i < offset + size; i++)
            {
                byte d = (byte)(crc >> 8);
                byte x = (byte)(d ^ buffer[i]);
                x = (byte)(x ^ (x >> 4));
                crc = (ushort)((crc << 8) ^ (x << 12) ^ (x << 5) ^ x);
            }

            return crc;
        }
    }
}
