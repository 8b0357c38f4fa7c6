/*
 * Stands in for what the maker writes into a vault at the factory and what a user did with it before a test:
 * identity, firmware versions, key curve, storage size, and optionally an existing link (master key) and PIN.
 */
using System;
using Valvavan.SDK.Communication.Security.Cryptolib_2;

namespace Valvavan.Stubs.Vault
{
    public sealed class VaultOptions
    {
        public string SerialNo { get; set; } = "VV0000000001";

        /// <summary>Model code byte; GetDeviceModelName shows 0x41 as "4.1".</summary>
        public byte ModelCode { get; set; } = 0x41;

        public Version FirmwareVersion { get; set; } = new Version(4, 2, 34);

        public Version BootloaderVersion { get; set; } = new Version(1, 3, 2);

        public Curve Curve { get; set; } = Curve.ECC_CURVE_SECP256r1;

        public uint StorageTotalSize { get; set; } = 0x10000;

        /// <summary>Largest message (id, length and data) the vault takes or sends.</summary>
        public ushort MaxMessageSize { get; set; } = 4096;

        /// <summary>Master key of an already linked vault; null for a vault that still needs Link.</summary>
        public byte[] MasterKey { get; set; }

        /// <summary>PIN of the vault, entered for the current power session; null for none.</summary>
        public byte[] Pin { get; set; }

        public byte MinPinLength { get; set; } = 4;

        public byte PinAttempts { get; set; } = 5;

        public sbyte Battery { get; set; } = 90;

        public sbyte Rssi { get; set; } = -40;
    }
}
