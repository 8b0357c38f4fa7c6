/*
 * Fingerprint status values; MatchScore starts at -1 and Data as an empty array.
 */
namespace Valvavan.SDK.Communication.Device
{
    public class FingerprintState
    {
        public FingerprintStatus Status { get; set; }
        public int MatchScore { get; set; } = -1;
        public sbyte Id { get; set; }
        public byte[] Data { get; set; } = new byte[0];
    }
}
