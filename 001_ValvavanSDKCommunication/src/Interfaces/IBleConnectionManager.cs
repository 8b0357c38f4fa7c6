/*
 * BLE version of IConnectionManager: it adds adapter state, a pair-and-connect call and discovery
 * events, with enums for connect outcomes and adapter states.
 */
using Valvavan.SDK.Communication.Connection;
using System;
using System.Threading.Tasks;
using Valvavan.SDK.Communication.Command;

namespace Valvavan.SDK.Communication.Interfaces
{
    /// <summary>
    /// Connect outcome; Success is the first member and so has value 0, and the rest name kinds of
    /// failure.
    /// </summary>
    public enum BleDeviceConnectResult
    {
        Success,
        ConnectionTimeout,
        ResponseTimeout,
        DeviceDisconnected,
        InvalidConfirmValue,
        BondingNotSupported,
        DeviceIsNotDiscovered,
        ConnectionLimitExceeded,
        InternalError
    }

    /// <summary>
    /// AdapterStateChanged carries no value, so the current state is read from State.
    /// </summary>
    public enum BluetoothAdapterState
    {
        Unknown,
        Resetting,
        Unsupported,
        Unauthorized,
        PoweredOff,
        PoweredOn,
        LoadingKnownDevices
    }

    public interface IBleConnectionManager : IConnectionManager
    {
        BluetoothAdapterState State { get; }

        bool SupportsDiscoveryAndDeviceManagement { get; }
        /// <summary>
        /// Returns the same controller type as the inherited Connect.
        /// </summary>
        Task<IConnectionController> PairAndConnect(ConnectionId id);

        event EventHandler<AdvertismentReceivedEventArgs> AdvertismentReceived;
        event EventHandler<DiscoveredDeviceAddedEventArgs> DiscoveredDeviceAdded;
        event EventHandler<DiscoveredDeviceRemovedEventArgs> DiscoveredDeviceRemoved;
        event EventHandler AdapterStateChanged;
    }
}
