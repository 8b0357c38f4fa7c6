/*
 * Builds a delete request for one storage table, whose number is added to DS_DELETE, with each key
 * as two reversed bytes. The reply must carry SUCCESS, and its data is read back as 16-bit keys.
 */
using System;
using Valvavan.SDK.Communication.Device.Exchange;

namespace Valvavan.SDK.Communication.Command
{
    internal class DeleteStorageReply : ReplyBase
    {
        public byte Table { get; }
        public System.Collections.Generic.List<ushort> Keys { get; } = new System.Collections.Generic.List<ushort>();

        public DeleteStorageReply(DirectCommandReply reply)
            : base(reply)
        {
            if (reply.Code != (int)FwCommand.SUCCESS)
                throw new ValvavanException(ValvavanErrorCode.WrongReplyData);

            if (reply.Data?.Length > 0)
            {
                // Keys are read two bytes at a time, high byte first; an odd trailing byte is
                // ignored, so 5 bytes give 2 keys.
                int count = reply.Data.Length / 2;
                for (int i = 0; i < count; ++i)
                {
                    UInt16 key = GetValueAsUInt16(reply.Data, i * 2);
                    Keys.Add(key);
                }
            }
        }
    }

    internal sealed class DeleteStorageCommand : DirectCommand
    {
        public DeleteStorageCommand(byte tableNo, params ushort[] keys)
            : base(FwCommand.DS_DELETE + tableNo)
        {
            // Every key is checked before any is appended, so one zero key rejects the whole
            // command; an empty key list is allowed.
            foreach (var key in keys)
            {
                if (key <= 0)
                    throw new ArgumentOutOfRangeException(nameof(keys), "Key must be greater than 0");
            }

            foreach (var key in keys)
            {
                PutValue(key, true);
            }
        }
    }
}
