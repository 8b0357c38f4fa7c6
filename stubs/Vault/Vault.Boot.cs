/*
 * Stands in for the vault's bootloader (firmware update) and the application's BOOT command that restarts into it.
 *   BOOT (channel command) -> SUCCESS; then the vault restarts: the host loses it and finds it again in boot mode.
 * In boot mode the host's packets are bootloader commands, neither framed nor encrypted: [command][data]; the reply
 * packet is [command][status], status 0xA5 OK or 0xE1-0xEA (FwBootCommandStatus):
 *   ERASE      [pages LE]          erases that many 4 KiB pages of the update area (the image written before is gone)
 *   INIT       [IV, 16]            starts an image with its IV (ALREADY_SET when one was started since the erase)
 *   XFER       [page][16 bytes]    no reply; page 0-63 of the block being sent
 *   COMMIT     [block LE][CRC LE]  writes the block when it is the next one, fits the erased area, all its 64 pages
 *                                  came and their CRC-16 (CCITT, init 0xFFFF) matches; otherwise INVALID_ADDR, PARTIAL
 *                                  or CRC_ERROR and the host sends the block again. Either way the pages start over.
 *   APPLY      [blocks LE]         the 128-byte signature (pages 0-7 sent after the last block) must verify over IV and
 *                                  blocks with the image key (RSA, SHA-256, PKCS#1 v1.5; no key: no image passes); the
 *                                  blocks go into the flash (FlashedImage)
 *   DISCONNECT                     no reply; the vault leaves boot mode and restarts into its application
 * A restart drops the vault off the host at once and brings it back after RestartTime.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Valvavan.SDK.Communication;

namespace Valvavan.Stubs.Vault
{
    public sealed partial class Vault
    {
        const int BootPageSize = 16;
        const int BootPagesPerBlock = 64;
        const int BootBlockSize = BootPageSize * BootPagesPerBlock;
        const int BootSignatureSize = 128;
        const int BootEraseUnit = 4096;
        const int BootAreaPages = 256;
        const int RestartTime = 100;

        readonly byte[] _bootBlock = new byte[BootBlockSize];
        readonly MemoryStream _bootImage = new MemoryStream();
        int _bootErasedPages;
        byte[] _bootIv;
        ulong _bootPagesReceived;
        int _bootNoise;

        /// <summary>Public key of the images the bootloader accepts; null: it accepts none.</summary>
        public RSA ImageKey { get; set; }

        /// <summary>The blocks of the image the bootloader applied last.</summary>
        public byte[] FlashedImage { get; private set; }

        /// <summary>Noise on the line: one bit of each of the next image pages the bootloader receives is flipped.</summary>
        public Task DisturbBootTransfer(int pages = 1) => Post(() => _bootNoise = pages);

        [VaultCommand(FwCommand.BOOT)]
        VaultReply SwitchToBoot(VaultRequest request)
        {
            Restart(true);
            return VaultReply.Success();
        }

        /// <summary>Called on the worker: the restart follows what the worker is doing now (e.g. sending a reply).</summary>
        void Restart(bool boot)
        {
            PowerOff();
            Post(() =>
            {
                _bootMode = boot;
                _bootErasedPages = 0;
                _bootIv = null;
                _bootPagesReceived = 0;
            });
            _ = Task.Delay(RestartTime).ContinueWith(_ => PowerOn());
        }

        void ReceiveBoot(byte[] packet)
        {
            if (_state != ConnectionState.Connected || packet.Length == 0)
                return;

            var command = (FwBootCommand)packet[0];
            FwBootCommandStatus status;
            switch (command)
            {
                case FwBootCommand.BOOT_CMD_XFER:
                    BootXfer(packet);
                    return;
                case FwBootCommand.BOOT_CMD_DISCONNECT:
                    Restart(false);
                    return;
                case FwBootCommand.BOOT_CMD_ERASE when packet.Length >= 3:
                    status = BootErase(packet[1] | packet[2] << 8);
                    break;
                case FwBootCommand.BOOT_CMD_INIT when packet.Length >= 1 + BootPageSize:
                    status = BootInit(packet.AsSpan(1, BootPageSize).ToArray());
                    break;
                case FwBootCommand.BOOT_CMD_COMMIT when packet.Length >= 5:
                    status = BootCommit(packet[1] | packet[2] << 8, (ushort)(packet[3] | packet[4] << 8));
                    _bootPagesReceived = 0;
                    break;
                case FwBootCommand.BOOT_CMD_APPLY when packet.Length >= 3:
                    status = BootApply(packet[1] | packet[2] << 8);
                    break;
                default:
                    status = FwBootCommandStatus.BOOT_STATUS_WRONG_PARAMETER;
                    break;
            }

            var reply = new byte[PacketSize];
            reply[0] = packet[0];
            reply[1] = (byte)status;
            Emit(reply);
        }

        FwBootCommandStatus BootErase(int pages)
        {
            if (pages == 0 || pages > BootAreaPages)
                return FwBootCommandStatus.BOOT_STATUS_WRONG_PARAMETER;
            _bootErasedPages = pages;
            _bootIv = null;
            _bootImage.SetLength(0);
            _bootPagesReceived = 0;
            return FwBootCommandStatus.BOOT_STATUS_OK;
        }

        FwBootCommandStatus BootInit(byte[] iv)
        {
            if (_bootErasedPages == 0)
                return FwBootCommandStatus.BOOT_STATUS_ERASE_REQ;
            if (_bootIv != null)
                return FwBootCommandStatus.BOOT_STATUS_ALREADY_SET;
            _bootIv = iv;
            return FwBootCommandStatus.BOOT_STATUS_OK;
        }

        void BootXfer(byte[] packet)
        {
            if (_bootIv == null || packet.Length < 2 + BootPageSize || packet[1] >= BootPagesPerBlock)
                return;
            int page = packet[1];
            Array.Copy(packet, 2, _bootBlock, page * BootPageSize, BootPageSize);
            if (_bootNoise > 0)
            {
                _bootBlock[page * BootPageSize] ^= 0x01;
                _bootNoise--;
            }
            _bootPagesReceived |= 1UL << page;
        }

        FwBootCommandStatus BootCommit(int blockNo, ushort crc)
        {
            if (_bootIv == null)
                return FwBootCommandStatus.BOOT_STATUS_ERASE_REQ;
            if (blockNo != _bootImage.Length / BootBlockSize || (blockNo + 1) * BootBlockSize > _bootErasedPages * BootEraseUnit)
                return FwBootCommandStatus.BOOT_STATUS_INVALID_ADDR;
            if (_bootPagesReceived != ulong.MaxValue)
                return FwBootCommandStatus.BOOT_STATUS_PARTIAL;
            if (Crc16(_bootBlock) != crc)
                return FwBootCommandStatus.BOOT_STATUS_CRC_ERROR;
            _bootImage.Write(_bootBlock);
            return FwBootCommandStatus.BOOT_STATUS_OK;
        }

        FwBootCommandStatus BootApply(int blockCount)
        {
            if (_bootIv == null)
                return FwBootCommandStatus.BOOT_STATUS_ERASE_REQ;
            if (blockCount != _bootImage.Length / BootBlockSize || (_bootPagesReceived & 0xFF) != 0xFF)
                return FwBootCommandStatus.BOOT_STATUS_PARTIAL;

            var image = _bootImage.ToArray();
            var signed = new byte[_bootIv.Length + image.Length];
            _bootIv.CopyTo(signed, 0);
            image.CopyTo(signed, _bootIv.Length);
            var signature = _bootBlock.AsSpan(0, BootSignatureSize).ToArray();
            if (ImageKey == null || !ImageKey.VerifyData(signed, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return FwBootCommandStatus.BOOT_STATUS_BAD_SIGNATURE;

            FlashedImage = image;
            _bootErasedPages = 0;
            _bootIv = null;
            return FwBootCommandStatus.BOOT_STATUS_OK;
        }

        /// <summary>CRC-16/CCITT: polynomial 0x1021, initial value 0xFFFF, bit by bit.</summary>
        static ushort Crc16(byte[] data)
        {
            ushort crc = 0xFFFF;
            foreach (var b in data)
            {
                crc ^= (ushort)(b << 8);
                for (int bit = 0; bit < 8; bit++)
                    crc = (ushort)((crc & 0x8000) != 0 ? crc << 1 ^ 0x1021 : crc << 1);
            }
            return crc;
        }
    }
}
