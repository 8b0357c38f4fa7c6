/*
 * Holds the raw bytes of a control command; constructor attributes for both JSON libraries let
 * either serializer rebuild it from Data.
 */
using System.Text.Json.Serialization;

namespace Valvavan.SDK.Communication.Device.Exchange
{
    public sealed class ControlCommand
    {
        public byte[] Data { get; }

        [JsonConstructor]
        [Newtonsoft.Json.JsonConstructor]
        public ControlCommand(byte[] data)
        {
            Data = data;
        }
    }
}
