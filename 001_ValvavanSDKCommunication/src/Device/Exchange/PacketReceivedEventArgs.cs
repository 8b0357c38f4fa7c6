/*
 * Event arguments that carry the bytes of one incoming packet. Data has no setter, but the array
 * is the one passed in.
 */
using System;

namespace Valvavan.SDK.Communication.Device.Exchange
{
    /// <summary>
    /// Incoming Packet
    /// </summary>
    public class PacketReceivedEventArgs : EventArgs
    {
        public PacketReceivedEventArgs(byte[] data)
        {
            Data = data;
        }

        /// <summary>
        /// Data
        /// </summary>
        public byte[] Data { get; }
    }
}
