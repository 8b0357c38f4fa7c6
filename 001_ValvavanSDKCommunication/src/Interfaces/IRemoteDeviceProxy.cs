/*
 * An IDevice that also takes a byte channel through Initialize, the same type as ChannelNo.
 */
namespace Valvavan.SDK.Communication.Interfaces
{
    public interface IRemoteDeviceProxy : IDevice
    {
        void Initialize(byte channel);
    }
}
