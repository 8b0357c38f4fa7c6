/*
 * Table-and-key storage on a device. Records are addressed by a byte table number and a ushort
 * key. They can be read as bytes, string or integers, written from bytes, chars, a string or a
 * batch of StorageRecord, and deleted by key, by key set or by table. They can also be enumerated
 * or searched through Dasync async sequences, and a GetOtp call reads from a table and key.
 */
using Dasync.Collections;
using Valvavan.SDK.Communication.Command;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Valvavan.SDK.Communication.Interfaces
{
    public interface IDeviceStorage
    {
        /// <summary>
        /// The counter has the same byte type as the storageUpdateCounter passed to
        /// IPasswordManagerCache and TryCreateBackup; StorageModified carries plain EventArgs.
        /// </summary>
        byte StorageUpdateCounter { get; }
        event EventHandler<EventArgs> StorageModified;

        Task<byte[]> ReadStorage(byte tableNo, ushort key, int? timeout = null);
        /// <summary>
        /// Reading several keys at once returns a ReadStorageReply instead of a byte array.
        /// </summary>
        Task<ReadStorageReply> ReadStorage(byte tableNo, ushort[] keys, int? timeout = null);
        Task<string> ReadStorageAsString(byte tableNo, ushort key, int? timeout = null);
        Task<ushort> ReadStorageAsUInt16(byte tableNo, ushort key, int? timeout = null);
        Task<uint> ReadStorageAsUInt32(byte tableNo, ushort key, int? timeout = null);
        /// <summary>
        /// Single-key writes return a ushort, and the batch overload returns a ushort sequence.
        /// </summary>
        Task<ushort> WriteStorage(byte tableNo, ushort key, byte[] data, int? timeout = null);
        Task<ushort> WriteStorage(byte tableNo, ushort key, char[] data, int? timeout = null);
        Task<ushort> WriteStorage(byte tableNo, ushort key, string str, int? timeout = null);
        Task<IEnumerable<ushort>> WriteStorage(byte tableNo, StorageRecord[] storageRecord, int? timeout = null);
        Task DeleteStorage(byte tableNo, ushort key, int? timeout = null);
        Task DeleteStorage(byte tableNo, ushort[] key, int? timeout = null);
        Task DeleteStorageTable(byte tableNo, int? timeout = null);
        /// <summary>
        /// The Dasync type is written in full to keep it apart from
        /// System.Collections.Generic.IAsyncEnumerable&lt;T&gt; on frameworks that define that
        /// type. maxCount defaults to 30 here and to 10 for the two search methods, and key and
        /// offset default to 0.
        /// </summary>
        Dasync.Collections.IAsyncEnumerable<StorageRecord> EnumRecordsAsync(byte tableNo, ushort key = 0, ushort maxCount = 30, int? timeout = null);
        Dasync.Collections.IAsyncEnumerable<StorageRecord> LookupRecordsAsync(byte tableNo, byte[] data, ushort offset = 0, ushort key = 0, ushort maxCount = 10, int? timeout = null);
        Dasync.Collections.IAsyncEnumerable<StorageRecord> SubstringAsync(byte tableNo, string substr, ushort offset = 0, ushort key = 0, ushort maxCount = 10, int? timeout = null);
        Task<GetOtpReply> GetOtp(byte tableNo, ushort key, int? timeout = null);
    }
}
