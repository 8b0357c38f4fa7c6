/*
 * Merges several connection managers, each identified by a provider byte, behind one object. It
 * subscribes to each registered manager's controller-added and controller-removed events, mirrors
 * those controllers in one list, and re-raises the events to its own subscribers. Connect,
 * DeleteBond, Disconnect and RemoveConnection go to the first registered manager whose Id equals
 * the connection's IdProvider. When none matches they do nothing, and Connect returns null. Start,
 * Stop and Restart are passed on to every manager. Separate locks guard the manager list and the
 * controller list.
 */
using Valvavan.SDK.Communication.Interfaces;
using Valvavan.SDK.Communication.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Valvavan.SDK.Communication.Connection
{
    public sealed class ConnectionManagersCoordinator
    {
        readonly List<IConnectionManager> _activeManagers = new List<IConnectionManager>();
        readonly List<IConnectionController> _connectionControllers = new List<IConnectionController>();

        readonly object _activeManagersLock = new object();
        readonly object _deviceConnectionsLock = new object();

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while managers are
        /// being added or removed.
        /// </summary>
        public IReadOnlyList<IConnectionManager> ActiveManagers
        {
            get
            {
                lock (_activeManagersLock)
                    return _activeManagers.ToList().AsReadOnly();
            }
        }
        /// <summary>
        /// This is a view over the live list rather than a copy, so it reflects later additions and
        /// removals.
        /// </summary>
        public IReadOnlyCollection<IConnectionController> ConnectionControllers => _connectionControllers.AsReadOnly();


        public event EventHandler<ControllerAddedEventArgs> ControllerAdded;
        public event EventHandler<ControllerRemovedEventArgs> ControllerRemoved;

        public void AddConnectionManager(IConnectionManager connectionManager)
        {
            lock (_activeManagersLock)
            {
                // Registering the same manager twice is ignored; otherwise its events would be
                // subscribed twice and every controller would be recorded twice.
                if (_activeManagers.Contains(connectionManager))
                    return;

                _activeManagers.Add(connectionManager);
                connectionManager.ControllerAdded += ConnectionManager_ConnectionAdded;
                connectionManager.ControllerRemoved += ConnectionManager_ConnectionRemoved;
            }
        }

        public void RemoveConnectionManager(IConnectionManager connectionManager)
        {
            lock (_activeManagersLock)
            {
                // Removing an unregistered manager is harmless, because List.Remove and event
                // unsubscription both do nothing when the item is absent.
                _activeManagers.Remove(connectionManager);
                connectionManager.ControllerAdded -= ConnectionManager_ConnectionAdded;
                connectionManager.ControllerRemoved -= ConnectionManager_ConnectionRemoved;
            }
        }

        void ConnectionManager_ConnectionAdded(object sender, ControllerAddedEventArgs e)
        {
            lock (_deviceConnectionsLock)
            {
                _connectionControllers.Add(e.Controller);
                // The event is raised inside the lock, after the list is updated, so handlers see
                // the new controller and notifications never interleave with list changes. The
                // sender passed on is the originating manager, not this coordinator.
                ControllerAdded?.Invoke(sender, e);
            }
        }

        void ConnectionManager_ConnectionRemoved(object sender, ControllerRemovedEventArgs e)
        {
            lock (_deviceConnectionsLock)
            {
                _connectionControllers.Remove(e.Controller);
                ControllerRemoved?.Invoke(sender, e);
            }
        }

        public async Task<IConnectionController> Connect(ConnectionId connectionId)
        {
            IConnectionController controller = null;

            // Looks up the manager in the snapshot, so the manager lock is not held across the
            // awaited connect.
            var connectionManager = ActiveManagers.FirstOrDefault(m => m.Id == connectionId.IdProvider);
            if (connectionManager != null)
            {
                controller = await connectionManager.Connect(connectionId);

                // A plain connect that yields null falls back to pairing, but only for BLE
                // managers that support discovery and device management.
                if (controller == null && connectionManager is IBleConnectionManager bleManager && bleManager.SupportsDiscoveryAndDeviceManagement)
                {
                    controller = await bleManager.PairAndConnect(connectionId);
                }
            }

            // A controller that exists but is not yet Connected is waited on for up to
            // SdkConfig.ConnectDeviceTimeout before being returned.
            if (controller != null && controller.State != ConnectionState.Connected)
            {
                await new WaitControllerConnectionProc(controller).Run(SdkConfig.ConnectDeviceTimeout, CancellationToken.None);
            }

            return controller;
        }

        public async Task DeleteBond(IConnectionController controller)
        {
            // Routes by the provider byte stored in the controller's own connection id.
            var connectionManager = ActiveManagers.FirstOrDefault(m => m.Id == controller.Connection.ConnectionId.IdProvider);
            if (connectionManager != null)
            {
                await connectionManager.DeleteBond(controller);
            }
        }

        public async Task DeleteBond(ConnectionId connectionId)
        {
            var connectionManager = ActiveManagers.FirstOrDefault(m => m.Id == connectionId.IdProvider);
            if (connectionManager != null)
            {
                await connectionManager.DeleteBond(connectionId);
            }
        }

        public async Task Disconnect(IConnectionController controller)
        {
            var connectionManager = ActiveManagers.FirstOrDefault(m => m.Id == controller.Connection.ConnectionId.IdProvider);
            if (connectionManager != null)
            {
                await connectionManager.Disconnect(controller);
            }
        }

        public async Task RemoveConnection(IConnectionController controller)
        {
            var connectionManager = ActiveManagers.FirstOrDefault(m => m.Id == controller.Connection.ConnectionId.IdProvider);
            if (connectionManager != null)
            {
                await connectionManager.RemoveConnection(controller);
            }
        }

        public void Restart()
        {
            lock (_activeManagersLock)
            {
                // The lock is held while iterating, so managers cannot be added or removed during
                // the loop; a manager's Restart that calls back into AddConnectionManager or
                // RemoveConnectionManager on another thread would wait for it.
                foreach (var manager in _activeManagers)
                {
                    manager.Restart();
                }
            }
        }

        public void Start()
        {
            lock (_activeManagersLock)
            {
                foreach (var manager in _activeManagers)
                {
                    manager.Start();
                }
            }
        }

        public void Stop()
        {
            lock (_activeManagersLock)
            {
                foreach (var manager in _activeManagers)
                {
                    manager.Stop();
                }
            }
        }
    }
}
