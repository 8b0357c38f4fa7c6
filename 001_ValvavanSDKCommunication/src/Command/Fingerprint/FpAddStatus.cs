namespace Valvavan.SDK.Communication.Command.Fingerprint
{
    /// <summary>
    /// Enrolment state of the fingerprint module, one byte in the FP_INFO reply.
    /// </summary>
    public enum FpAddStatus : byte
    {
        FpAddStatus_Idle = 0x00,
        FpAddStatus_Running = 0x01,
    }
}
