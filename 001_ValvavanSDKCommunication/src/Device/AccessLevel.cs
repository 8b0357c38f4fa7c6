/*
 * Wraps a device access-level byte as six read-only flags, and its Set methods build changed
 * copies instead of mutating an instance. The byte constructor reads bits 0x01, 0x02, 0x04, 0x08,
 * 0x10 and 0x80, and drops bits 0x20 and 0x40. Equality compares the six flags, and the hash code
 * puts them back at the same bit positions, so equal instances hash alike.
 */
namespace Valvavan.SDK.Communication.Device
{
    public class AccessLevel
    {
        /// <summary>
        /// Example: 0x88 sets IsLocked and IsPinRequired and clears the other four flags.
        /// </summary>
        public AccessLevel(byte accessLevel)
        {
            IsLinkRequired = (accessLevel & 0x01) != 0;
            IsNewPinRequired = (accessLevel & 0x02) != 0;
            IsMasterKeyRequired = (accessLevel & 0x04) != 0;
            IsPinRequired = (accessLevel & 0x08) != 0;
            IsButtonRequired = (accessLevel & 0x10) != 0;
            IsLocked = (accessLevel & 0x80) != 0;
        }
        /// <summary>
        /// Copy constructor used by every Set method; the source must not be null.
        /// </summary>
        public AccessLevel(AccessLevel accessLevel)
        {
            IsLinkRequired = accessLevel.IsLinkRequired;
            IsNewPinRequired = accessLevel.IsNewPinRequired;
            IsMasterKeyRequired = accessLevel.IsMasterKeyRequired;
            IsPinRequired = accessLevel.IsPinRequired;
            IsButtonRequired = accessLevel.IsButtonRequired;
            IsLocked = accessLevel.IsLocked;
        }

        public AccessLevel(bool isLinkRequired, bool isNewPinRequired, bool isMasterKeyRequired, bool isPinRequired, bool isButtonRequired, bool isLocked)
        {
            IsLinkRequired = isLinkRequired;
            IsNewPinRequired = isNewPinRequired;
            IsMasterKeyRequired = isMasterKeyRequired;
            IsPinRequired = isPinRequired;
            IsButtonRequired = isButtonRequired;
            IsLocked = isLocked;
        }

        public bool IsLinkRequired { get; private set; }
        public bool IsNewPinRequired { get; private set; }
        public bool IsMasterKeyRequired { get; private set; }
        public bool IsPinRequired { get; private set; }
        public bool IsButtonRequired { get; private set; }
        public bool IsLocked { get; private set; }

        /// <summary>
        /// True when none of the blocking requirements is set. IsNewPinRequired is not part of the
        /// check, so a level built from 0x02 still reports true.
        /// </summary>
        public bool IsAllOk
        {
            get
            {
                return !IsLinkRequired
                    && !IsMasterKeyRequired
                    && !IsPinRequired
                    && !IsButtonRequired
                    && !IsLocked;
            }
        }

        /// <summary>
        /// Each Set method returns a new instance with one flag replaced and leaves this one
        /// unchanged. The object initializer can write the private setter because it runs inside
        /// the class.
        /// </summary>
        public AccessLevel SetIsLinkRequired(bool value)
        {
            return new AccessLevel(this) { IsLinkRequired = value };
        }

        public AccessLevel SetIsNewPinRequired(bool value)
        {
            return new AccessLevel(this) { IsNewPinRequired = value };
        }

        public AccessLevel SetIsMasterKeyRequired(bool value)
        {
            return new AccessLevel(this) { IsMasterKeyRequired = value };
        }

        public AccessLevel SetIsPinRequired(bool value)
        {
            return new AccessLevel(this) { IsPinRequired = value };
        }

        public AccessLevel SetIsButtonRequired(bool value)
        {
            return new AccessLevel(this) { IsButtonRequired = value };
        }

        public AccessLevel SetIsLocked(bool value)
        {
            return new AccessLevel(this) { IsLocked = value };
        }

        public override bool Equals(object obj)
        {
            var other = obj as AccessLevel;
            return other != null
                && IsLinkRequired == other.IsLinkRequired
                && IsNewPinRequired == other.IsNewPinRequired
                && IsMasterKeyRequired == other.IsMasterKeyRequired
                && IsPinRequired == other.IsPinRequired
                && IsButtonRequired == other.IsButtonRequired
                && IsLocked == other.IsLocked;                
        }

        /// <summary>
        /// Rebuilds the layout the byte constructor reads, so for a level made from byte b the hash
        /// is b with bits 0x20 and 0x40 cleared. For example, 0xFF hashes to 0x9F.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = 0;

            if (IsLinkRequired)
                hash = hash | 0x01;
            if (IsNewPinRequired)
                hash = hash | 0x02;
            if (IsMasterKeyRequired)
                hash = hash | 0x04;
            if (IsPinRequired)
                hash = hash | 0x08;
            if (IsButtonRequired)
                hash = hash | 0x10;
            if (IsLocked)
                hash = hash | 0x80;

            return hash;
        }
    }
}
