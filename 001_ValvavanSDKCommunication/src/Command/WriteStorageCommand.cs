/*
 * Writes one or more records to a storage table under code DS_WRITE + tableNo, each as a reversed
 * 16-bit key and length followed by its data. The reply code's offset from DS_KEYLIST gives the
 * table, and the reply data lists the written keys.
 */
using System;
using System.Collections.Generic;
using Valvavan.SDK.Communication.Device.Exchange;

namespace Valvavan.SDK.Communication.Command
{
    internal class WriteStorageReply : ReplyBase
    {
        public byte Table { get; }
        public List<UInt16> Keys { get; } = new List<ushort>();

        public WriteStorageReply(DirectCommandReply reply)
            : base(reply)
        {
            CheckCodeRange(reply.Code, FwCommand.DS_KEYLIST);
            Table = (byte)(reply.Code - (int)FwCommand.DS_KEYLIST);

            // Null data or fewer than 2 bytes yields 0 keys and a StorageWriteError; 6 bytes give
            // 3 keys, read high byte first.
            int keysCount = reply.Data?.Length / 2 ?? 0;
            if (keysCount <= 0)
                throw new ValvavanException(ValvavanErrorCode.StorageWriteError);

            for (int i = 0; i < keysCount; ++i)
            {
                UInt16 key = GetValueAsUInt16(reply.Data, i * 2);
                Keys.Add(key);
            }
        }
    }

    internal sealed class WriteStorageCommand : DirectCommand
    {
        /// <summary>
        /// Wraps the single key and data in a one-element array and passes it to the params
        /// constructor.
        /// </summary>
        public WriteStorageCommand(byte tableNo, UInt16 key, byte[] data)
            : this(tableNo, new StorageRecord[] { new StorageRecord { Key = key, Data = data } })
        {
        }

        public WriteStorageCommand(byte tableNo, params StorageRecord[] storageRecords)
            : base(FwCommand.DS_WRITE + tableNo)
        {
            foreach (var record in storageRecords)
            {
                PutValue(record.Key, reverse: true);
                PutValue((UInt16)record.Data.Length, reverse: true);
                PutValue(record.Data);
            }
        }
    }
}
