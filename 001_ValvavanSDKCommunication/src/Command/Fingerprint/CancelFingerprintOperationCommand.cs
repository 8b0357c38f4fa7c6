using Valvavan.SDK.Communication.Device.Exchange;

namespace Valvavan.SDK.Communication.Command.Fingerprint
{
    /// <summary>
    /// FP_CANCELREPLY: [0] status (FingerprintStatus).
    /// </summary>
    internal sealed class CancelFingerprintOperationReply : ReplyBase
    {
        public FingerprintStatus Status { get; }

        public CancelFingerprintOperationReply(DirectCommandReply reply)
            : base(reply)
        {
            CheckCode(reply.Code, FwCommand.FP_CANCELREPLY);

            Status = (FingerprintStatus)reply.Data[0];
        }
    }

    /// <summary>
    /// FP_CANCEL: [0] fingerprint timeout in seconds (sbyte).
    /// </summary>
    internal sealed class CancelFingerprintOperationCommand : DirectCommand
    {
        public CancelFingerprintOperationCommand(sbyte fingerprintTimeout)
            : base(FwCommand.FP_CANCEL)
        {
            PutValue((byte)fingerprintTimeout);
        }
    }
}
