/*
 * Stands in for the vault firmware's maintenance commands: ping, event log (fetch, clear), random data, clock
 * (SetDateTime), logout (ResetAuthorization) and flash garbage collection (ForceCollectGarbage).
 *   PING          [data]              -> PINGREPLY [the same data]
 *   FETCHLOG      -                   -> FETCHLOG [log] (empty when nothing was logged since the last clear)
 *   CLEARLOG      -                   -> SUCCESS
 *   GETRANDOMDATA [length LE]         -> RANDOMDATA [length random bytes]
 *   SETDATETIME   [unix time LE]      -> SUCCESS
 *   LOGOUT        -                   -> SUCCESS, the PIN is required again
 *   SQUEEZE       -                   -> SUCCESS, deleted and overwritten records give their space back
 * Log: magic 0x9DACB801 (little-endian), then entries [unix time LE, 4][event, 1][data length, 1][data]; the oldest
 * entries give way when the log would not fit into one message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Valvavan.SDK.Communication;

namespace Valvavan.Stubs.Vault
{
    public enum VaultLogEvent : byte
    {
        PowerOn = 1,
        HostConnected = 2,
        HostDisconnected = 3,
        ChannelVerified = 4,
        ChannelReset = 5,
        ClockSet = 6,
        Logout = 7,
        GarbageCollected = 8,
    }

    public sealed partial class Vault
    {
        const uint LogMagic = 0x9DACB801;

        readonly LinkedList<byte[]> _log = new LinkedList<byte[]>();

        void Log(VaultLogEvent logEvent, params byte[] data)
        {
            var entry = new byte[6 + data.Length];
            BitConverter.GetBytes(UnixNow).CopyTo(entry, 0);
            entry[4] = (byte)logEvent;
            entry[5] = (byte)data.Length;
            data.CopyTo(entry, 6);
            _log.AddLast(entry);

            while (DocumentHeaderSize + 4 + _log.Sum(e => e.Length) > Options.MaxMessageSize)
                _log.RemoveFirst();
        }

        [VaultCommand(FwCommand.PING)]
        VaultReply Ping(VaultRequest request)
        {
            return new VaultReply(FwCommand.PINGREPLY, request.Data);
        }

        [VaultCommand(FwCommand.FETCHLOG)]
        VaultReply FetchLog(VaultRequest request)
        {
            if (_log.Count == 0)
                return new VaultReply(FwCommand.FETCHLOG);
            return new VaultReply(FwCommand.FETCHLOG, BitConverter.GetBytes(LogMagic).Concat(_log.SelectMany(e => e)).ToArray());
        }

        [VaultCommand(FwCommand.CLEARLOG)]
        VaultReply ClearLog(VaultRequest request)
        {
            _log.Clear();
            return VaultReply.Success();
        }

        [VaultCommand(FwCommand.GETRANDOMDATA)]
        VaultReply GetRandomData(VaultRequest request)
        {
            int length = request.UInt16LE(0);
            if (request.Data.Length != 2 || length == 0 || DocumentHeaderSize + length > Options.MaxMessageSize)
                throw new ValvavanException(ValvavanErrorCode.ERR_INVALID_PARAMETER);
            return new VaultReply(FwCommand.RANDOMDATA, RandomNumberGenerator.GetBytes(length));
        }

        [VaultCommand(FwCommand.SETDATETIME, NeedsAccess = true)]
        VaultReply SetDateTime(VaultRequest request)
        {
            if (request.Data.Length != 4)
                throw new ValvavanException(ValvavanErrorCode.ERR_INVALID_PARAMETER);
            var time = DateTime.UnixEpoch.AddSeconds(request.UInt32LE(0));
            _clockOffset = time - DateTime.UtcNow;
            Log(VaultLogEvent.ClockSet);
            return VaultReply.Success();
        }

        [VaultCommand(FwCommand.LOGOUT)]
        VaultReply Logout(VaultRequest request)
        {
            if (_pin != null && !_pinRequired)
            {
                _pinRequired = true;
                SendState();
            }
            Log(VaultLogEvent.Logout, request.Channel);
            return VaultReply.Success();
        }

        [VaultCommand(FwCommand.SQUEEZE)]
        VaultReply Squeeze(VaultRequest request)
        {
            var freed = _storageGarbage;
            CollectGarbage();
            Log(VaultLogEvent.GarbageCollected, BitConverter.GetBytes(freed));
            return VaultReply.Success();
        }
    }
}
