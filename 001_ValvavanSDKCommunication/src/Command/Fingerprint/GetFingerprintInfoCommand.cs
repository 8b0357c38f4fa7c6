using Valvavan.SDK.Communication.Device.Exchange;

namespace Valvavan.SDK.Communication.Command.Fingerprint
{
    public sealed class FingerprintInfo
    {
        public FpAddStatus Status { get; }
        public sbyte MaxSamplesRequired { get; }

        internal FingerprintInfo(GetFingerprintInfoReply reply)
        {
            Status = reply.Status;
            MaxSamplesRequired = reply.MaxSamplesRequired;
        }
    }

    /// <summary>
    /// FP_INFO: [0] enrolment state (FpAddStatus), [1] samples one enrolment takes (sbyte).
    /// </summary>
    internal sealed class GetFingerprintInfoReply : ReplyBase
    {
        public FpAddStatus Status { get; }
        public sbyte MaxSamplesRequired { get; }

        public GetFingerprintInfoReply(DirectCommandReply reply)
            : base(reply)
        {
            CheckCode(reply.Code, FwCommand.FP_INFO);

            Status = (FpAddStatus)reply.Data[0];
            MaxSamplesRequired = (sbyte)reply.Data[1];
        }
    }

    /// <summary>
    /// FP_GETINFO: no data.
    /// </summary>
    internal sealed class GetFingerprintInfoCommand : DirectCommand
    {
        public GetFingerprintInfoCommand()
            : base(FwCommand.FP_GETINFO)
        {
        }
    }
}
