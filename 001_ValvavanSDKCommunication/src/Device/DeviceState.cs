/*
 * Mutable holder for device status values such as battery, signal strength, button, access level
 * and lock flags.
 */
namespace Valvavan.SDK.Communication.Device
{
    public class DeviceState
    {
        public sbyte Battery { get; set; }
        public sbyte Rssi { get; set; }
        public byte StorageUpdateCounter { get; set; }
        /// <summary>
        /// Stays 255 until a button value is assigned.
        /// </summary>
        public byte RawButton { get; set; } = 255;
        public ButtonPressCode Button { get; set; }
        public AccessLevel AccessLevel { get; set; }
        public sbyte OtherConnections { get; set; }
        /// <summary>
        /// Computed, not stored: true when either lock flag is set.
        /// </summary>
        public bool IsLocked => IsLockedByCode || IsLockedByPin;
        public bool IsLockedByCode { get; set; }
        public bool IsLockedByPin { get; set; }
        public bool IsCanUnlock { get; set; }
        public byte PinAttemptsRemain { get; set; }
        public byte UnlockAttemptsRemain { get; set; }
    }
}
