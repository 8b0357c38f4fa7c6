/*
 * Requests the access profile with an empty payload and decodes the reply, which must carry
 * GETACCESSREPLY. Bytes 1, 2 and 3 hold the bond, channel and connect flags for master key, PIN
 * and button, read through GetBit with positions 0, 1 and 2. Bytes 4 and 5 give PIN minimum length
 * and maximum tries. Four 32-bit values, read low byte first, start at offset 8.
 */
using System;
using Valvavan.SDK.Communication.Device;
using Valvavan.SDK.Communication.Device.Exchange;
using Valvavan.SDK.Communication.Utils;

namespace Valvavan.SDK.Communication.Command
{
    public sealed class GetAccessProfileReply : ReplyBase
    {
        public UInt32 DeviceTime { get; }
        public AccessParams AccessParams { get; } = new AccessParams();

        internal GetAccessProfileReply(DirectCommandReply reply)
            : base(reply)
        {
            CheckCode(reply.Code, FwCommand.GETACCESSREPLY);

            AccessParams.MasterKey_Bond = reply.Data[1].GetBit(0);
            AccessParams.MasterKey_Channel = reply.Data[1].GetBit(1);
            AccessParams.MasterKey_Connect = reply.Data[1].GetBit(2);

            AccessParams.Pin_Bond = reply.Data[2].GetBit(0);
            AccessParams.Pin_Channel = reply.Data[2].GetBit(1);
            AccessParams.Pin_Connect = reply.Data[2].GetBit(2);

            AccessParams.Button_Bond = reply.Data[3].GetBit(0);
            AccessParams.Button_Channel = reply.Data[3].GetBit(1);
            AccessParams.Button_Connect = reply.Data[3].GetBit(2);

            AccessParams.PinMinLength = reply.Data[4];
            AccessParams.PinMaxTries = reply.Data[5];

            // Bytes 0, 6 and 7 are not read.
            DeviceTime = GetValueAsUInt32(reply.Data, 8, reverse: true);

            // The unsigned periods are cast to int, so values above int.MaxValue come out
            // negative.
            AccessParams.MasterKeyExpirationPeriod = (int)GetValueAsUInt32(reply.Data, 12, reverse: true);
            AccessParams.PinExpirationPeriod = (int)GetValueAsUInt32(reply.Data, 16, reverse: true);
            AccessParams.ButtonExpirationPeriod = (int)GetValueAsUInt32(reply.Data, 20, reverse: true);
        }
    }

    internal sealed class GetAccessProfileCommand : DirectCommand
    {
        public GetAccessProfileCommand()
            : base(FwCommand.GETACCESS)
        {
        }
    }
}
