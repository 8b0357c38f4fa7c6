/*
 * Controller over one device connection. It exposes id, name, MAC, state, exchange packet size and
 * a SemaphoreQueue, and it sends raw packets or control commands. The events sit in
 * IConnectionControllerEvents; several carry raw byte arrays, so decoding is left to the
 * subscriber.
 */
using Valvavan.SDK.Communication.Command;
using Valvavan.SDK.Communication.Device.Exchange;
using Valvavan.SDK.Communication.Utils;
using System;
using System.Threading.Tasks;

namespace Valvavan.SDK.Communication.Interfaces
{
    public interface IConnectionControllerEvents
    {
        event EventHandler OperationCancelled;
        event EventHandler<byte[]> DeviceStateChanged;
        event EventHandler<FwWipeStatus> WipeFinished;
        event EventHandler ConnectionStateChanged;
        event EventHandler<byte[]> FingerprintStateChanged;
        event EventHandler<byte[]> PacketReceived;
    }

    public interface IConnectionController : IConnectionControllerEvents
    {
        string Id { get; }
        string Name { get; }
        ConnectionState State { get; }
        string Mac { get; }
        IConnection Connection { get; }
        int ExchangePacketSize { get; }
        SemaphoreQueue SendingQueue { get; }

        Task SendPacketAsync(byte[] packet);
        Task SendControlCommandAsync(ControlCommand command);
        bool IsBoot();
    }
}
