/*
 * Plain record pairing a numeric Id with a byte array.
 */
namespace Valvavan.SDK.Communication.Device
{
    public class RFIDRecord
    {
        public ushort Id { get; set; }
        public byte[] Data { get; set; }
    }
}
