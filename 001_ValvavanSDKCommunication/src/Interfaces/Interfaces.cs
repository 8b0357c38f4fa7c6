/*
 * Event argument types for advertisement, discovered-device and controller events. Each sets its
 * values once in the constructor and exposes them as get-only properties.
 */
using System;

namespace Valvavan.SDK.Communication.Interfaces
{
    /// <summary>
    /// Rssi is a signed byte, so its values range from -128 to 127.
    /// </summary>
    public class AdvertismentReceivedEventArgs : EventArgs
    {
        public AdvertismentReceivedEventArgs(String deviceName, String id, sbyte rssi)
        {
            DeviceName = deviceName;
            Id = id;
            Rssi = rssi;
        }
        
        public String DeviceName { get; }
        public String Id { get; }
        public sbyte Rssi { get; }
    }

    public class DiscoveredDeviceAddedEventArgs : EventArgs
    {
        public DiscoveredDeviceAddedEventArgs(String deviceName, String id, sbyte rssi)
        {
            DeviceName = deviceName;
            Id = id;
            Rssi = rssi;
        }
        
        public String DeviceName { get; }
        public String Id { get; }
        public sbyte Rssi { get; }
    }

    /// <summary>
    /// Carries only the id, unlike the added event, which also has the name and signal strength.
    /// </summary>
    public class DiscoveredDeviceRemovedEventArgs : EventArgs
    {
        public DiscoveredDeviceRemovedEventArgs(String id)
        {
            Id = id;
        }
        
        public String Id { get; }
    }

    /// <summary>
    /// Added and removed controller args hold the same controller reference that was passed in.
    /// </summary>
    public class ControllerAddedEventArgs : EventArgs
    {
        public ControllerAddedEventArgs(IConnectionController controller)
        {
            Controller = controller;
        }

        public IConnectionController Controller { get; }
    }

    public class ControllerRemovedEventArgs : EventArgs
    {
        public ControllerRemovedEventArgs(IConnectionController controller)
        {
            Controller = controller;
        }

        public IConnectionController Controller { get; }
    }
}
