/*
 * Stands in for the vault firmware's command interface: the attributes that put a handler method of Vault into its
 * dispatch table, and the request and reply that a handler sees. A request is one whole message (CommandParser
 * document: id big-endian, length little-endian, data) that arrived on a channel; a reply is the message sent back.
 * A handler reports a firmware error by throwing ValvavanException with an 0xE1xx-0xE3xx ValvavanErrorCode.
 */
using System;
using Valvavan.SDK.Communication;

namespace Valvavan.Stubs.Vault
{
    /// <summary>
    /// Marks a method <c>VaultReply Name(VaultRequest request)</c> of <see cref="Vault"/> as the handler of a command.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class VaultCommandAttribute : Attribute
    {
        public VaultCommandAttribute(FwCommand code)
        {
            Code = (int)code;
        }

        public int Code { get; }

        /// <summary>The low byte of the code is the storage table number (DS_READ + table, ...).</summary>
        public bool PerTable { get; set; }

        /// <summary>Answered on a channel that has not been verified yet (VERIFY, GETINFO).</summary>
        public bool Unencrypted { get; set; }

        /// <summary>Needs full access: linked, no master key / PIN / button requirement, not locked.</summary>
        public bool NeedsAccess { get; set; }
    }

    /// <summary>
    /// Marks a method <c>void Name(byte[] packet)</c> of <see cref="Vault"/> as the handler of a control packet
    /// [0, code, channel &lt;&lt; 5, ...] that the host sends with SendControlCommandAsync.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class VaultControlAttribute : Attribute
    {
        public VaultControlAttribute(FwControlCommand code)
        {
            Code = code;
        }

        public FwControlCommand Code { get; }
    }

    public sealed class VaultRequest
    {
        public VaultRequest(byte channel, int code, byte[] data)
        {
            Channel = channel;
            Code = code;
            Data = data;
        }

        public byte Channel { get; }
        public int Code { get; }
        public byte[] Data { get; }

        /// <summary>Storage table of a per-table command.</summary>
        public byte Table => (byte)Code;

        public ushort UInt16BE(int offset) => (ushort)(Data[offset] << 8 | Data[offset + 1]);

        public ushort UInt16LE(int offset) => (ushort)(Data[offset + 1] << 8 | Data[offset]);

        public uint UInt32LE(int offset) => BitConverter.ToUInt32(Data, offset);

        public byte[] Slice(int offset, int count) => Data.AsSpan(offset, count).ToArray();
    }

    public sealed class VaultReply
    {
        public VaultReply(int code, byte[] data = null)
        {
            Code = code;
            Data = data ?? Array.Empty<byte>();
        }

        public VaultReply(FwCommand code, byte[] data = null)
            : this((int)code, data)
        {
        }

        public int Code { get; }
        public byte[] Data { get; }

        public static VaultReply Success() => new VaultReply(FwCommand.SUCCESS);
    }
}
