using Valvavan.SDK.Communication.Device.Exchange;

namespace Valvavan.SDK.Communication.Command.Fingerprint
{
    public sealed class FingerprintSearchResult
    {
        public FingerprintStatus Status { get; }

        internal FingerprintSearchResult(FingerpringSearchReply reply)
        {
            Status = reply.Status;
        }
    }

    /// <summary>
    /// FP_SEARCHREPLY: [0] status (FingerprintStatus). The match follows in a fingerprint state packet.
    /// </summary>
    internal sealed class FingerpringSearchReply : ReplyBase
    {
        public FingerprintStatus Status { get; }

        public FingerpringSearchReply(DirectCommandReply reply)
            : base(reply)
        {
            CheckCode(reply.Code, FwCommand.FP_SEARCHREPLY);

            Status = (FingerprintStatus)reply.Data[0];
        }
    }

    /// <summary>
    /// FP_SEARCH: [0] fingerprint timeout in seconds (sbyte), [1] use as PIN: 1 lets a match stand for the PIN (sbyte).
    /// </summary>
    internal sealed class FingerprintSearchCommand : DirectCommand
    {
        public FingerprintSearchCommand(sbyte fingerprintTimeout, sbyte useAsPin)
            : base(FwCommand.FP_SEARCH)
        {
            PutValue((byte)fingerprintTimeout);
            PutValue((byte)useAsPin);
        }
    }
}
