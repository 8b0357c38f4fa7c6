/*
 * Represents a remote link as an IConnection that has an empty connection id and reports the
 * Remote connection type.
 */
using Valvavan.SDK.Communication.Connection;
using Valvavan.SDK.Communication.Interfaces;

namespace Valvavan.SDK.Communication.Remote
{
    public sealed class RemoteConnection : IConnection
    {
        public ConnectionId ConnectionId => ConnectionId.Empty;

		public DeviceConnectionType ConnectionType => DeviceConnectionType.Remote;
	}
}
