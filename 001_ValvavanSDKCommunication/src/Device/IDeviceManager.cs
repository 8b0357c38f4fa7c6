/*
 * Tracks devices as IDevice entries, each tied to a channel byte, and connects, disconnects,
 * removes or unbonds connections. DeviceAdded and DeviceRemoved report changes to the device list.
 */
using Valvavan.SDK.Communication.Connection;
using Valvavan.SDK.Communication.Interfaces;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Valvavan.SDK.Communication.Device
{
    public interface IDeviceManager
    {
        IReadOnlyList<IDevice> Devices { get; }
        void RemoveDeviceChannel(IDevice device);
        IDevice AddDeviceChannel(IDevice device, byte channel);
        IRemoteDeviceProxy AddDeviceChannelProxy(IRemoteDeviceProxy deviceProxy, IDevice device, byte channel);


        /// <summary>
        /// Returns the channel bytes that GetAvailableChannels reports for the device, which can
        /// then be passed to AddDeviceChannel or AddDeviceChannelProxy.
        /// </summary>
        IEnumerable<byte> GetAvailableChannels(IDevice device);

        Task<IDevice> Connect(ConnectionId connectionId); 
        /// <summary>
        /// DeleteBond takes either a connection id or a live connection controller.
        /// </summary>
        Task DeleteBond(ConnectionId connectionId);
        Task DeleteBond(IConnectionController connection);
        Task Disconnect(IConnectionController connection);
        Task RemoveConnection(IConnectionController connection);

        event System.EventHandler<DeviceAddedEventArgs> DeviceAdded;
        event System.EventHandler<DeviceRemovedEventArgs> DeviceRemoved; 
    }
}
