/*
 * Owns a set of connection controllers under a byte id. Start, Stop and Restart run the lifecycle,
 * Connect turns a ConnectionId into a controller, and ControllerAdded and ControllerRemoved report
 * changes to ConnectionControllers.
 */
using Valvavan.SDK.Communication.Connection;
using System.Collections.Generic;
using System;
using System.Threading.Tasks;

namespace Valvavan.SDK.Communication.Interfaces
{
    public interface IConnectionManager
    {
        byte Id { get; }
        IReadOnlyCollection<IConnectionController> ConnectionControllers { get; }
        event EventHandler<ControllerAddedEventArgs> ControllerAdded;
        event EventHandler<ControllerRemovedEventArgs> ControllerRemoved;

        Task Start();
        Task Stop();
        Task Restart();
        Task<IConnectionController> Connect(ConnectionId connectionId);
        Task Disconnect(IConnectionController controller);
        Task RemoveConnection(IConnectionController controller);
        /// <summary>
        /// DeleteBond takes either a controller or a bare ConnectionId, so a bond can be removed
        /// without a live controller.
        /// </summary>
        Task DeleteBond(IConnectionController controller);
        Task DeleteBond(ConnectionId connectionId);
    }
}
