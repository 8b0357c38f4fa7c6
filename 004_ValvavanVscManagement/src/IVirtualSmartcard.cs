namespace Valvavan.VscManagement
{
    /// <summary>
    /// Represents a VSC connected to the system
    /// </summary>
    public interface IVirtualSmartcard
    {
        /// <summary>
        /// Virtual smartcard display name
        /// </summary>
        string DisplayName { get; }

        /// <summary>
        /// Name of the virtual smart card reader 
        /// </summary>
        string ReaderName { get; }

        /// <summary>
        /// a device identifier, for example:
        /// Unique Device ID (UDID): USB\VID_046E&PID_6097\5&4B581E1&0&4
        /// Virtual instance path (IID): USB\VID_046E&PID_6097\008464
        /// In most cases these are identical
        /// </summary>
        string DeviceId { get; }
    }
}
