/*
 * Stands in for the host's connection manager of the vault's (USB-type) connections: it lists the vaults plugged into
 * the host as connection controllers, under an external provider id (above 19, DefaultConnectionIdProvider), and
 * connects, disconnects, removes and unbonds them as ConnectionManagersCoordinator asks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Valvavan.SDK.Communication.Connection;
using Valvavan.SDK.Communication.Interfaces;

namespace Valvavan.Stubs.Vault
{
    public sealed class VaultConnectionManager : IConnectionManager
    {
        public const byte DefaultProviderId = 20;

        readonly object _lock = new object();
        readonly List<Vault> _bonded = new List<Vault>();
        readonly List<IConnectionController> _controllers = new List<IConnectionController>();
        bool _started;

        public VaultConnectionManager(params Vault[] vaults)
            : this(DefaultProviderId, vaults)
        {
        }

        public VaultConnectionManager(byte id, params Vault[] vaults)
        {
            if (id <= 19)
                throw new ArgumentOutOfRangeException(nameof(id), "Ids up to 19 belong to the built-in providers");
            Id = id;
            foreach (var vault in vaults)
                Attach(vault);
        }

        public byte Id { get; }

        public IReadOnlyCollection<IConnectionController> ConnectionControllers
        {
            get
            {
                lock (_lock)
                    return _controllers.ToArray();
            }
        }

        public event EventHandler<ControllerAddedEventArgs> ControllerAdded;
        public event EventHandler<ControllerRemovedEventArgs> ControllerRemoved;

        /// <summary>Plugs a vault into the host.</summary>
        public void Attach(Vault vault)
        {
            vault.Attach(Id);
            lock (_lock)
                _bonded.Add(vault);
            if (_started)
                Publish(vault);
        }

        public Task Start()
        {
            _started = true;
            foreach (var vault in Bonded())
                Publish(vault);
            return Task.CompletedTask;
        }

        public Task Stop()
        {
            _started = false;
            foreach (var controller in ConnectionControllers)
                Unpublish(controller);
            return Task.CompletedTask;
        }

        public async Task Restart()
        {
            await Stop();
            await Start();
        }

        public async Task<IConnectionController> Connect(ConnectionId connectionId)
        {
            var vault = Bonded().FirstOrDefault(v => v.Connection.ConnectionId == connectionId);
            if (vault == null)
                return null;

            Publish(vault);
            await vault.SetHostConnection(true);
            return vault;
        }

        public Task Disconnect(IConnectionController controller)
        {
            return controller is Vault vault ? vault.SetHostConnection(false) : Task.CompletedTask;
        }

        public async Task RemoveConnection(IConnectionController controller)
        {
            await Disconnect(controller);
            Unpublish(controller);
        }

        public async Task DeleteBond(IConnectionController controller)
        {
            await RemoveConnection(controller);
            lock (_lock)
                _bonded.Remove(controller as Vault);
        }

        public Task DeleteBond(ConnectionId connectionId)
        {
            var vault = Bonded().FirstOrDefault(v => v.Connection.ConnectionId == connectionId);
            return vault == null ? Task.CompletedTask : DeleteBond(vault);
        }

        Vault[] Bonded()
        {
            lock (_lock)
                return _bonded.ToArray();
        }

        void Publish(Vault vault)
        {
            lock (_lock)
            {
                if (_controllers.Contains(vault))
                    return;
                _controllers.Add(vault);
            }
            ControllerAdded?.Invoke(this, new ControllerAddedEventArgs(vault));
        }

        void Unpublish(IConnectionController controller)
        {
            lock (_lock)
            {
                if (!_controllers.Remove(controller))
                    return;
            }
            ControllerRemoved?.Invoke(this, new ControllerRemovedEventArgs(controller));
        }
    }
}
