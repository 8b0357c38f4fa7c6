using Valvavan.SDK.Communication.Device.Exchange;

namespace Valvavan.SDK.Communication.Command.Fingerprint
{
    /// <summary>
    /// FP_EMPTYREPLY: [0] status (FingerprintStatus). The end of the clearing follows in a fingerprint state packet.
    /// </summary>
    internal sealed class ClearFingerprintsReply : ReplyBase
    {
        public FingerprintStatus Status { get; }

        public ClearFingerprintsReply(DirectCommandReply reply)
            : base(reply)
        {
            CheckCode(reply.Code, FwCommand.FP_EMPTYREPLY);

            Status = (FingerprintStatus)reply.Data[0];
        }
    }

    /// <summary>
    /// FP_EMPTY (remove every fingerprint): [0] fingerprint timeout in seconds (sbyte).
    /// </summary>
    internal sealed class ClearFingerprintsCommand : DirectCommand
    {
        public ClearFingerprintsCommand(sbyte fingerprintTimeout)
            : base(FwCommand.FP_EMPTY)
        {
            PutValue((byte)fingerprintTimeout);
        }
    }
}
