/*
 * Watches one IDevice's proximity and raises events whose delegate hands over the device. With no
 * access modifier the interface is internal, and it is IDisposable, so its owner should dispose
 * it.
 */
using Valvavan.SDK.Communication.Interfaces;
using System;

namespace Valvavan.SDK.Communication.Proximity.Interfaces
{
    public delegate void DeviceProximityEventHandler(object sender, IDevice device);

    interface IDeviceProximityMonitor : IDisposable
    {
        event DeviceProximityEventHandler DeviceBelowLockForToLong;
        event DeviceProximityEventHandler DeviceProximityTimeout;
        event DeviceProximityEventHandler DeviceBelowUnlockWarning;
        event DeviceProximityEventHandler DeviceProximityNormalized;
        IDevice Device { get; }
    }
}
