/*
 * One BLE link to a single device. It connects, disconnects and sends raw byte packets, and it
 * raises events for state changes, received packets and PDU size changes. Id and connection type
 * come from IConnection.
 */
using Valvavan.SDK.Communication.BLE;
using Valvavan.SDK.Communication.Connection;
using Valvavan.SDK.Communication.Device.Exchange;
using System;
using System.Threading.Tasks;

namespace Valvavan.SDK.Communication.Interfaces
{
    public interface IBleConnection : IConnection
    {
        event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;
        event EventHandler<PacketReceivedEventArgs> PacketReceived;
        event EventHandler<PduSizeChangedEventArgs> PduSizeChanged;
        string DeviceName { get; }
        string DeviceMac { get; }
        bool IsConnected { get; }
        ConnectionState State { get; }
        /// <summary>
        /// PduSize can change over the link's life, and each change is reported through
        /// PduSizeChanged.
        /// </summary>
        ushort PduSize { get; }
        bool IsBoot();
        Task Connect();
        Task Disconnect();
        Task SendPacket(byte[] data);
    }
}
