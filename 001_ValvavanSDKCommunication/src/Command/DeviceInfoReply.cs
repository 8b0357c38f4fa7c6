/*
 * Decodes the device info reply into properties after checking that its code is INFO. The first 36
 * bytes are read unconditionally: versions come from single bytes, multi-byte integers are read
 * low byte first, and the serial number comes from 20 UTF-8 bytes. Later fields are read only when
 * the data reaches their last byte. Shorter replies leave those fields at default values, and
 * LicenseInfo stays null below 55 bytes.
 */
using System;
using System.Linq;
using System.Text;
using Valvavan.SDK.Communication.Device;
using Valvavan.SDK.Communication.Device.Exchange;
using Valvavan.SDK.Communication.PasswordManager;
using Valvavan.SDK.Communication.Security.Cryptolib_2;
using Valvavan.SDK.Communication.Utils;

namespace Valvavan.SDK.Communication.Command
{
    public class DeviceInfoReply : ReplyBase
    {
        public UInt16 LayoutVersion { get; }
        /// <summary>
        /// 0x3001 maps to secp256k1 and 0x3002 to secp256r1; any other layout version falls back to
        /// secp256k1.
        /// </summary>
        public Curve EccCurve
        {
            get
            {
                switch (LayoutVersion)
                {
                    case 0x3001:
                    {
                        return Curve.ECC_CURVE_SECP256k1;
                    }
                    case 0x3002:
                    {
                        return Curve.ECC_CURVE_SECP256r1;
                    }
                    default:
                    {
                        return Curve.ECC_CURVE_SECP256k1;
                    }
                }
            }
        }
        public UInt16 SizeOfInfoStructure { get; }
        public byte DeviceModelCode { get; }
        public Version FirmwareVersion { get; }
        public byte BootloaderDeviceType { get; }
        public Version BootloaderVersion { get; }
        public Version SoftDeviceVersion { get; }
        public String SerialNum { get; }
        public UInt32 StorageTotalSize { get; }
        public UInt32 StorageFreeSize { get; }
        public UInt32 StorageTimestamp { get; }
        public AccessLevel AccessLevel { get; }
        public bool IsLockedByCode { get; }
        public bool IsLockedByPin { get; }

        public bool IsCanUnlock { get; }
        public byte UnlockAttemptsRemain { get; }
        public byte MinPinLength { get; }
        public byte PinAttemptsRemain { get; }
        public SByte Battery { get; }
        public DateTime DeviceTime { get; }
        public UInt16 MaxMessageSize { get; }
        public LicenseInfo LicenseInfo { get; }

        internal DeviceInfoReply(DirectCommandReply reply)
            : base(reply)
        {
            CheckCode(reply.Code, (int)FwCommand.INFO);

            // reverse: true reads the low byte first, so bytes 0x01,0x30 give 0x3001.
            LayoutVersion = GetValueAsUInt16(reply.Data, 0, reverse: true);
            SizeOfInfoStructure = GetValueAsUInt16(reply.Data, 2, reverse: true);
            DeviceModelCode = reply.Data[4];
            FirmwareVersion = new Version(
                reply.Data[5], // major
                reply.Data[6], // minor
                reply.Data[7]); // build

            BootloaderDeviceType = reply.Data[8];
            BootloaderVersion = new Version(
                reply.Data[9], // major
                reply.Data[10], // minor
                reply.Data[11]); // build

            // The major and minor parts are 16-bit values at offsets 12 and 14; build is fixed at
            // 0.
            SoftDeviceVersion = new Version(
                GetValueAsUInt16(reply.Data, 12, reverse: true), // major
                GetValueAsUInt16(reply.Data, 14, reverse: true), // minor
                0); // build

            // Bytes 16 to 35; NUL padding becomes spaces that Trim removes, so "AB12" followed by
            // NULs gives "AB12", and an all-blank result becomes NA.
            SerialNum = Encoding.UTF8.GetString(reply.Data.Skip(16).Take(20).ToArray());
            SerialNum = SerialNum.Replace('\0', ' ');
            SerialNum = SerialNum.Trim();

            if (string.IsNullOrWhiteSpace(SerialNum))
                SerialNum = "NA";

            // Each threshold is the offset of a field's last byte plus one, e.g. 44 covers the two
            // 4-byte sizes at 36 to 43.
            if (reply.Data.Length >= 44)
            {
                StorageTotalSize = GetValueAsUInt32(reply.Data, 36, reverse: true);
                StorageFreeSize = GetValueAsUInt32(reply.Data, 40, reverse: true);
            }
            if (reply.Data.Length >= 45)
            {
                AccessLevel = new AccessLevel(reply.Data[44]);
            }
            if (reply.Data.Length >= 46)
            {
                // Byte 45 packs flags in bits 6, 4 and 5 and a count in the low nibble; 0x5A gives
                // locked by code and by PIN, cannot unlock, 10 attempts.
                IsLockedByCode = ((reply.Data[45] & 0x40) != 0);
                IsLockedByPin = ((reply.Data[45] & 0x10) != 0);
                IsCanUnlock = ((reply.Data[45] & 0x20) != 0);
                UnlockAttemptsRemain = (byte)((reply.Data[45] & 0x0f));
            }
            if (reply.Data.Length >= 47)
            {
                // Byte 46 holds PIN attempts in the low nibble and minimum PIN length in the high
                // nibble; 0x43 gives 3 attempts and length 4.
                PinAttemptsRemain = (byte)((reply.Data[46] & 0x0f));
                MinPinLength = (byte)((reply.Data[46] & 0xf0) >> 4);
            }
            if (reply.Data.Length >= 48)
            {
                // The byte is reinterpreted as signed, so 0xFF reads as -1.
                Battery = (SByte)reply.Data[47];
            }
            if (reply.Data.Length >= 52)
            {
                // Unix seconds at bytes 48 to 51, low byte first.
                UInt32 unixTimeSeconds = GetValueAsUInt32(reply.Data, 48, reverse: true);
                DeviceTime = unixTimeSeconds.UnixTimeToDateTime();
            }
            if (reply.Data.Length >= 54)
            {
                MaxMessageSize = GetValueAsUInt16(reply.Data, 52, reverse: true);
            }
            if (reply.Data.Length >= 55)
            {
                LicenseInfo = new LicenseInfo();
                LicenseInfo.SetLicenseInfo(reply.Data[54]);
            }
            if (reply.Data.Length >= 60)
            {
                // LicenseInfo is always created by the previous block at this length; byte 55 is
                // skipped and features come from bytes 56 to 59.
                LicenseInfo.SetLicensedFeatures(new byte[] { reply.Data[56], reply.Data[57], reply.Data[58], reply.Data[59] });
            }
            if (reply.Data.Length >= 64)
            {
                // Bytes 60 to 63; shorter replies leave StorageTimestamp at 0.
                StorageTimestamp = GetValueAsUInt32(reply.Data, 60, reverse: true);
            }
        }
    }
}
