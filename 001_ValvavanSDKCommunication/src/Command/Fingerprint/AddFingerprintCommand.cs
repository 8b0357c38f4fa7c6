using Valvavan.SDK.Communication.Device.Exchange;

namespace Valvavan.SDK.Communication.Command.Fingerprint
{
    public sealed class AddFingerprintResult
    {
        public sbyte RemainingEntries { get; }

        internal AddFingerprintResult(AddFingerprintReply reply)
        {
            RemainingEntries = reply.RemainingEntries;
        }
    }

    /// <summary>
    /// FP_ADDREPLY: [0] status (FingerprintStatus), [1] samples still to take after the one this command starts (sbyte).
    /// The scan's outcome follows in a fingerprint state packet (see FinterprintStateReply).
    /// </summary>
    internal sealed class AddFingerprintReply : ReplyBase
    {
        public FingerprintStatus Status { get; }
        public sbyte RemainingEntries { get; }

        public AddFingerprintReply(DirectCommandReply reply)
            : base(reply)
        {
            CheckCode(reply.Code, FwCommand.FP_ADDREPLY);

            Status = (FingerprintStatus)reply.Data[0];
            RemainingEntries = (sbyte)reply.Data[1];
        }
    }

    /// <summary>
    /// FP_ADD: [0] fingerprint timeout in seconds (sbyte), [1] 1 to begin an enrolment, 0 for its next sample.
    /// </summary>
    internal sealed class AddFingerpringCommand : DirectCommand
    {
        public AddFingerpringCommand(sbyte fingerprintTimeout, bool begin)
            : base(FwCommand.FP_ADD)
        {
            PutValue((byte)fingerprintTimeout);
            PutValue((byte)(begin ? 1 : 0));
        }
    }
}
