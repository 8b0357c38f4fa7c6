/*
 * Base for every connection: its identifier and the kind of device connection.
 */
using Valvavan.SDK.Communication.Connection;

namespace Valvavan.SDK.Communication.Interfaces
{
    public interface IConnection
    {
        ConnectionId ConnectionId { get; }
        DeviceConnectionType ConnectionType { get; }
    }
}
