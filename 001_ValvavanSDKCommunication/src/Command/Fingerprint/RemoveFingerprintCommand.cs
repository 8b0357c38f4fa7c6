using Valvavan.SDK.Communication.Device.Exchange;

namespace Valvavan.SDK.Communication.Command.Fingerprint
{
    public sealed class RemoveFingerprintResult
    {
        public FingerprintStatus Status { get; }

        internal RemoveFingerprintResult(RemoveFingerptintReply reply)
        {
            Status = reply.Status;
        }
    }

    /// <summary>
    /// FP_REMOTEREPLY (0xA035): [0] status (FingerprintStatus).
    /// </summary>
    internal sealed class RemoveFingerptintReply : ReplyBase
    {
        public FingerprintStatus Status { get; }

        public RemoveFingerptintReply(DirectCommandReply reply)
            : base(reply)
        {
            CheckCode(reply.Code, FwCommand.FP_REMOTEREPLY);

            Status = (FingerprintStatus)reply.Data[0];
        }
    }

    /// <summary>
    /// FP_REMOVE: [0] fingerprint timeout in seconds (sbyte), [1] id of the enrolled fingerprint (sbyte).
    /// </summary>
    internal sealed class RemoveFingerprintCommand : DirectCommand
    {
        public RemoveFingerprintCommand(sbyte fingerprintTimeout, sbyte id)
            : base(FwCommand.FP_REMOVE)
        {
            PutValue((byte)fingerprintTimeout);
            PutValue((byte)id);
        }
    }
}
