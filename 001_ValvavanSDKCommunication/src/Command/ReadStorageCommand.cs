/*
 * Reads records by key from one storage table. The request sends the keys as reversed 16-bit
 * values under code DS_READ + tableNo. The reply code must lie within 255 above DS_REPLY, and that
 * difference gives the table. StorageRecord offers UTF-8, 16-bit and 32-bit views of its data,
 * read low byte first.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Valvavan.SDK.Communication.Device.Exchange;

namespace Valvavan.SDK.Communication.Command
{
    public struct StorageRecord
    {
        public ushort Key { get; set; }
        public byte[] Data { get; set; }

        public string StringData => Encoding.UTF8.GetString(Data);
        /// <summary>
        /// Bytes 0x34,0x12 give 0x1234; Data shorter than two bytes throws.
        /// </summary>
        public ushort UInt16Data => (ushort)(Data[1] << 8 | Data[0]);
        public uint UInt32Data => (uint)(Data[3] << 24 | Data[2] << 16 | Data[1] << 8 | Data[0]);
    }

    public class ReadStorageReply : ReplyBase
    {
        public byte Table { get; }
        public bool HasData => Records.Count > 0;
        public ushort LastKey { get; private set; }
        public List<StorageRecord> Records { get; } = new List<StorageRecord>();

        internal ReadStorageReply(DirectCommandReply reply) : base(reply)
        {
            CheckCodeRange(reply.Code, FwCommand.DS_REPLY);
            Table = (byte)(reply.Code - (int)FwCommand.DS_REPLY);

            if (reply.Data.Length != 0)
            {
                int pos = 0;
                // Each record is a 2-byte key and a 2-byte length, both high byte first, then that
                // many data bytes. pos advances by length + 4, so a record with 3 data bytes moves
                // pos from 0 to 7.
                while (pos < reply.Data.Length)
                {
                    UInt16 key = GetValueAsUInt16(reply.Data, pos);
                    UInt16 dataLength = GetValueAsUInt16(reply.Data, pos + 2);

                    byte[] recordData = new byte[dataLength];
                    Array.Copy(reply.Data, pos + 4, recordData, 0, dataLength);

                    StorageRecord record = new StorageRecord { Key = key, Data = recordData };
                    Records.Add(record);

                    // LastKey ends as the final record's key, or stays 0 when the data is empty.
                    LastKey = key;

                    pos = pos + dataLength + 4;
                }
            }
        }
    }

    internal sealed class ReadStorageCommand : DirectCommand
    {
        public ReadStorageCommand(byte tableNo, params ushort[] keys)
            : base(FwCommand.DS_READ + tableNo)
        {
            foreach (var key in keys)
            {
                PutValue(key, true);
            }
        }
    }
}
