/*
 * Asks for the license in one slot and decodes the reply's fixed 128-byte layout. A real reply
 * must carry QUERYLICENSEREPLY and hold at least 128 bytes, and LicenseData keeps its whole data
 * array. The parameterless constructor marks the reply IsEmpty.
 */
using System;
using System.Linq;
using System.Text;
using Valvavan.SDK.Communication.Device.Exchange;
using Valvavan.SDK.Communication.Utils;

namespace Valvavan.SDK.Communication.Command
{
    public class QueryLicenseReply : ReplyBase
    {
        public bool IsEmpty { get; }
        public UInt16 Magic { get; }
        public UInt16 Issuer { get; }
        public byte[] Features { get; }
        public DateTime Expires { get; }     // date when license expires
        public string Text { get; }          // text for license
        public string SerialNum { get; }     // serial number for which license was issued
        public byte[] Signature { get; }     // 64 bytes signature
        public byte[] LicenseData { get; }
        /// <summary>
        /// base(null) makes ReplyBase return before any code check, and every other property stays
        /// at its default value.
        /// </summary>
        internal QueryLicenseReply()
            : base(null)
        {
            IsEmpty = true;
        }

        internal QueryLicenseReply(DirectCommandReply reply)
            : base(reply)
        {
            CheckCode(reply.Code, (int)FwCommand.QUERYLICENSEREPLY);

            // Shorter data is rejected with a message that includes the received bytes as text.
            if (reply.Data.Length < 128)
                throw new ValvavanException(new Exception("Query license reply message is to short: " + ConvertUtils.ByteArrayToString(reply.Data)));

            // Magic is at 0, issuer at 2, features at 4 to 7 and expiry at 8 to 11, all read low
            // byte first; text is at 12 to 47, serial at 48 to 63 and signature at 64 to 127.
            Magic = GetValueAsUInt16(reply.Data, 0, reverse: true);
            Issuer = GetValueAsUInt16(reply.Data, 2, reverse: true);
            Features = reply.Data.Skip(4).Take(4).ToArray();
            UInt32 unixTimeSeconds = GetValueAsUInt32(reply.Data, 8, reverse: true);
            Expires = unixTimeSeconds.UnixTimeToDateTime();

            Text = Encoding.UTF8.GetString(reply.Data.Skip(12).Take(36).ToArray());
            Text = Text.Replace('\0', ' ');
            Text = Text.Trim();

            SerialNum = Encoding.UTF8.GetString(reply.Data.Skip(48).Take(16).ToArray());
            SerialNum = SerialNum.Replace('\0', ' ');
            SerialNum = SerialNum.Trim();

            // As with the device info serial, NUL padding becomes spaces and is trimmed, and a
            // blank result reads NA.
            if (string.IsNullOrWhiteSpace(SerialNum))
                SerialNum = "NA";

            Signature = reply.Data.Skip(64).Take(64).ToArray();

            LicenseData = reply.Data;
        }
    }

    internal sealed class QueryLicenseCommand : DirectCommand
    {
        public QueryLicenseCommand(byte slot)
            : base(FwCommand.QUERYLICENSE)
        {
            PutValue(slot);
        }
    }
}
