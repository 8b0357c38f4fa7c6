/*
 * Stands in for the vault firmware's data storage (tables of keyed records in flash) and its OTP generator.
 * Layouts are those of the SDK's storage commands and ReadStorageReply / WriteStorageReply / DeleteStorageReply:
 *   write  DS_WRITE+table   [key BE][length BE][data]...       -> DS_KEYLIST+table [key BE]... (key 0: the vault picks one)
 *   read   DS_READ+table    [key BE]...                        -> DS_REPLY+table [key BE][length BE][data]... (missing keys left out)
 *   delete DS_DELETE+table  [key BE]...                        -> SUCCESS [deleted key BE]...
 *   enum   DS_ENUM+table    [after key BE][max count BE]       -> DS_REPLY+table, records with a greater key
 *   lookup DS_LOOKUP+table  [after key][max][offset][length][bytes] -> records holding the bytes at the offset
 *   substr DS_SUBSTR+table  [after key][max][offset][length][UTF-8]  -> records whose text from the offset contains it
 *   OTP    GETOTP           [table BE][key BE]                 -> OTP, the TOTP code as ASCII digits
 * A page ends early when the next record would not fit into the vault's largest message. Flash is not rewritten in
 * place: an overwritten or deleted record stays as garbage, taking space until garbage collection (SQUEEZE).
 * Every change raises the storage update counter, which the vault reports in a state packet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Valvavan.SDK.Communication;

namespace Valvavan.Stubs.Vault
{
    public sealed partial class Vault
    {
        const int RecordHeaderSize = 4;
        const int OtpStep = 30;
        static readonly byte[] OtpHeader = Encoding.ASCII.GetBytes("OTP");

        readonly Dictionary<byte, SortedDictionary<ushort, byte[]>> _tables = new Dictionary<byte, SortedDictionary<ushort, byte[]>>();
        uint _storageGarbage;
        uint _storageTimestamp;
        byte _storageUpdateCounter;

        uint StorageUsed => (uint)_tables.Values.SelectMany(t => t.Values).Sum(r => RecordHeaderSize + r.Length);

        uint StorageFreeSize => Options.StorageTotalSize - StorageUsed - _storageGarbage;

        SortedDictionary<ushort, byte[]> Table(byte table)
        {
            if (!_tables.TryGetValue(table, out var records))
                _tables[table] = records = new SortedDictionary<ushort, byte[]>();
            return records;
        }

        void StorageChanged()
        {
            _storageUpdateCounter++;
            _storageTimestamp = UnixNow;
            SendState();
        }

        /// <summary>Collects garbage, then checks that the space needed is there.</summary>
        void Reserve(long needed)
        {
            if (needed <= StorageFreeSize)
                return;
            CollectGarbage();
            if (needed > StorageFreeSize)
                throw new ValvavanException(ValvavanErrorCode.ERR_HARDWARE_FAULT);
        }

        void CollectGarbage()
        {
            _storageGarbage = 0;
        }

        [VaultCommand(FwCommand.DS_WRITE, PerTable = true, NeedsAccess = true)]
        VaultReply WriteStorage(VaultRequest request)
        {
            var records = new List<(ushort Key, byte[] Data)>();
            for (int pos = 0; pos < request.Data.Length;)
            {
                ushort key = request.UInt16BE(pos);
                int length = request.UInt16BE(pos + 2);
                records.Add((key, request.Slice(pos + RecordHeaderSize, length)));
                pos += RecordHeaderSize + length;
            }
            if (records.Count == 0)
                throw new ValvavanException(ValvavanErrorCode.ERR_INVALID_PARAMETER);

            var table = Table(request.Table);
            Reserve(records.Sum(r => RecordHeaderSize + r.Data.Length));

            var keys = new List<byte>();
            foreach (var (requestedKey, data) in records)
            {
                var key = requestedKey != 0 ? requestedKey : NewKey(table);
                if (table.TryGetValue(key, out var old))
                    _storageGarbage += (uint)(RecordHeaderSize + old.Length);
                table[key] = data;
                keys.Add((byte)(key >> 8));
                keys.Add((byte)key);
            }

            StorageChanged();
            return new VaultReply((int)FwCommand.DS_KEYLIST + request.Table, keys.ToArray());
        }

        static ushort NewKey(SortedDictionary<ushort, byte[]> table)
        {
            if (table.Count == 0)
                return 1;
            var last = table.Keys.Last();
            if (last < ushort.MaxValue)
                return (ushort)(last + 1);
            for (ushort key = 1; key < ushort.MaxValue; key++)
            {
                if (!table.ContainsKey(key))
                    return key;
            }
            throw new ValvavanException(ValvavanErrorCode.ERR_HARDWARE_FAULT);
        }

        [VaultCommand(FwCommand.DS_READ, PerTable = true, NeedsAccess = true)]
        VaultReply ReadStorage(VaultRequest request)
        {
            var keys = ReadKeys(request);
            var table = Table(request.Table);
            var found = keys.Where(table.ContainsKey).Select(k => (k, table[k]));
            var page = Page(found, int.MaxValue);
            if (page.Count < found.Count())
                throw new ValvavanException(ValvavanErrorCode.ERR_MESSAGE_TOO_LONG);
            return RecordsReply(request.Table, page);
        }

        [VaultCommand(FwCommand.DS_DELETE, PerTable = true, NeedsAccess = true)]
        VaultReply DeleteStorage(VaultRequest request)
        {
            var table = Table(request.Table);
            var deleted = new List<byte>();
            foreach (var key in ReadKeys(request))
            {
                if (table.Remove(key, out var old))
                {
                    _storageGarbage += (uint)(RecordHeaderSize + old.Length);
                    deleted.Add((byte)(key >> 8));
                    deleted.Add((byte)key);
                }
            }

            if (deleted.Count > 0)
                StorageChanged();
            return new VaultReply(FwCommand.SUCCESS, deleted.ToArray());
        }

        [VaultCommand(FwCommand.DS_ENUM, PerTable = true, NeedsAccess = true)]
        VaultReply EnumStorage(VaultRequest request)
        {
            ushort after = request.UInt16BE(0);
            int maxCount = request.UInt16BE(2);
            var records = Table(request.Table).Where(r => r.Key > after).Select(r => (r.Key, r.Value));
            return RecordsReply(request.Table, Page(records, maxCount));
        }

        [VaultCommand(FwCommand.DS_LOOKUP, PerTable = true, NeedsAccess = true)]
        VaultReply LookupStorage(VaultRequest request)
        {
            var (after, maxCount, offset, pattern) = ReadSearch(request);
            var records = Table(request.Table)
                .Where(r => r.Key > after && r.Value.Length >= offset + pattern.Length
                    && r.Value.AsSpan(offset, pattern.Length).SequenceEqual(pattern))
                .Select(r => (r.Key, r.Value));
            return RecordsReply(request.Table, Page(records, maxCount));
        }

        [VaultCommand(FwCommand.DS_SUBSTR, PerTable = true, NeedsAccess = true)]
        VaultReply SubstringStorage(VaultRequest request)
        {
            var (after, maxCount, offset, pattern) = ReadSearch(request);
            var text = Encoding.UTF8.GetString(pattern);
            var records = Table(request.Table)
                .Where(r => r.Key > after && r.Value.Length >= offset
                    && Encoding.UTF8.GetString(r.Value, offset, r.Value.Length - offset).Contains(text, StringComparison.OrdinalIgnoreCase))
                .Select(r => (r.Key, r.Value));
            return RecordsReply(request.Table, Page(records, maxCount));
        }

        static ushort[] ReadKeys(VaultRequest request)
        {
            if (request.Data.Length % 2 != 0)
                throw new ValvavanException(ValvavanErrorCode.ERR_INVALID_PARAMETER);
            return Enumerable.Range(0, request.Data.Length / 2).Select(i => request.UInt16BE(i * 2)).ToArray();
        }

        static (ushort After, int MaxCount, int Offset, byte[] Pattern) ReadSearch(VaultRequest request)
        {
            int length = request.UInt16BE(6);
            if (request.Data.Length != 8 + length)
                throw new ValvavanException(ValvavanErrorCode.ERR_INVALID_PARAMETER);
            return (request.UInt16BE(0), request.UInt16BE(2), request.UInt16BE(4), request.Slice(8, length));
        }

        /// <summary>Takes records up to the count and as many as fit into one reply.</summary>
        List<(ushort Key, byte[] Data)> Page(IEnumerable<(ushort Key, byte[] Data)> records, int maxCount)
        {
            var page = new List<(ushort, byte[])>();
            int size = DocumentHeaderSize;
            foreach (var record in records)
            {
                size += RecordHeaderSize + record.Data.Length;
                if (page.Count == maxCount || size > Options.MaxMessageSize)
                    break;
                page.Add(record);
            }
            return page;
        }

        static VaultReply RecordsReply(byte table, List<(ushort Key, byte[] Data)> records)
        {
            var data = new List<byte>();
            foreach (var (key, value) in records)
            {
                data.Add((byte)(key >> 8));
                data.Add((byte)key);
                data.Add((byte)(value.Length >> 8));
                data.Add((byte)value.Length);
                data.AddRange(value);
            }
            return new VaultReply((int)FwCommand.DS_REPLY + table, data.ToArray());
        }

        [VaultCommand(FwCommand.GETOTP, NeedsAccess = true)]
        VaultReply GetOtp(VaultRequest request)
        {
            if (request.Data.Length != 4 || request.UInt16BE(0) > byte.MaxValue)
                throw new ValvavanException(ValvavanErrorCode.ERR_INVALID_PARAMETER);
            if (!Table((byte)request.UInt16BE(0)).TryGetValue(request.UInt16BE(2), out var record))
                throw new ValvavanException(ValvavanErrorCode.ERR_NO_DATA);

            var (secret, algorithm, digits) = ParseOtpRecord(record);
            return new VaultReply(FwCommand.OTP, Encoding.ASCII.GetBytes(Totp(secret, algorithm, digits, UnixNow / OtpStep)));
        }

        /// <summary>
        /// OTP record: "OTP", flags (bit 7 set, bit 6 clear; bits 3-2 hash: 00 SHA1, 01 SHA256, 10 SHA512; bit 0: 8 digits),
        /// secret length, secret; or the older "OTP", secret length, secret (SHA1, 6 digits).
        /// </summary>
        static (byte[] Secret, HashAlgorithmName Algorithm, int Digits) ParseOtpRecord(byte[] record)
        {
            if (record.Length < OtpHeader.Length + 2 || !record.AsSpan(0, OtpHeader.Length).SequenceEqual(OtpHeader))
                throw new ValvavanException(ValvavanErrorCode.ERR_INVALID_PARAMETER);

            var rest = record.AsSpan(OtpHeader.Length);
            byte flags = rest[0];
            if ((flags & 0xC0) == 0x80 && rest[1] == rest.Length - 2 && rest[1] > 0)
            {
                var algorithm = ((flags >> 2) & 3) switch
                {
                    0 => HashAlgorithmName.SHA1,
                    1 => HashAlgorithmName.SHA256,
                    2 => HashAlgorithmName.SHA512,
                    _ => throw new ValvavanException(ValvavanErrorCode.ERR_INVALID_PARAMETER),
                };
                return (rest.Slice(2).ToArray(), algorithm, (flags & 1) != 0 ? 8 : 6);
            }
            if (rest[0] == rest.Length - 1 && rest[0] > 0)
                return (rest.Slice(1).ToArray(), HashAlgorithmName.SHA1, 6);

            throw new ValvavanException(ValvavanErrorCode.ERR_INVALID_PARAMETER);
        }

        /// <summary>RFC 6238 TOTP: HOTP (RFC 4226 dynamic truncation) of the time step counter.</summary>
        static string Totp(byte[] secret, HashAlgorithmName algorithm, int digits, long counter)
        {
            var message = BitConverter.GetBytes(counter);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(message);

            byte[] hash = algorithm == HashAlgorithmName.SHA256 ? HMACSHA256.HashData(secret, message)
                : algorithm == HashAlgorithmName.SHA512 ? HMACSHA512.HashData(secret, message)
                : HMACSHA1.HashData(secret, message);

            int offset = hash[^1] & 0x0F;
            int binary = (hash[offset] & 0x7F) << 24 | hash[offset + 1] << 16 | hash[offset + 2] << 8 | hash[offset + 3];
            return (binary % (int)Math.Pow(10, digits)).ToString(new string('0', digits));
        }
    }
}
