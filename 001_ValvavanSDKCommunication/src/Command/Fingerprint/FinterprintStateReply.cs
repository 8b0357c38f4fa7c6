namespace Valvavan.SDK.Communication.Command.Fingerprint
{
    /// <summary>
    /// Reads the fingerprint state packet (FwControlCommand.FINGERPRINT, 0x1B) that the device sends on its own:
    /// [0] 0, [1] 0x1B, [2] status (FingerprintStatus), [3] fingerprint id (sbyte, -1: none),
    /// [4..5] match score, int16 little-endian (-1: none). Data is the whole packet.
    /// </summary>
    internal sealed class FinterprintStateReply
    {
        public FingerprintStatus Status { get; }
        public sbyte Id { get; }
        public int MatchScore { get; }
        public byte[] Data { get; }

        public FinterprintStateReply(byte[] data)
        {
            Data = data;
            Status = (FingerprintStatus)data[2];
            Id = (sbyte)data[3];
            MatchScore = (short)(data[4] | (data[5] << 8));
        }
    }
}
