/*
 * Identifies a device connection by an id string together with the byte of the provider that
 * issued it. Equality and hashing use only those two values, so DeviceName can be renamed without
 * affecting comparisons. DeviceName falls back to Id until it is set.
 */
namespace Valvavan.SDK.Communication.Connection
{
    public sealed class ConnectionId
    {
        private string _deviceName;

        public string Id { get; }

        public byte IdProvider { get; }

        public string DeviceName
        {
            get => _deviceName ?? Id;
            set => _deviceName = value;
        }

        public ConnectionId(string id, byte idProvider)
        {
            Id = id;
            IdProvider = idProvider;
        }

        public static bool operator ==(ConnectionId obj1, ConnectionId obj2)
        {
            if (ReferenceEquals(obj1, obj2))
                return true;

            if (ReferenceEquals(obj1, null))
                return false;

            if (ReferenceEquals(obj2, null))
                return false;

            return obj1.Equals(obj2);
        }

        public static bool operator !=(ConnectionId obj1, ConnectionId obj2)
        {
            return !(obj1 == obj2);
        }

        public bool Equals(ConnectionId other)
        {
            // This uses the overloaded operator, which settles null through ReferenceEquals checks
            // and never calls back into Equals, so there is no recursion.
            if (other == null)
                return false;

            return Id == other.Id
                && IdProvider == other.IdProvider;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ConnectionId);
        }

        public override int GetHashCode()
        {
            // Hashes the concatenated text, so Id "AB" with provider 1 hashes "AB1"; equal ids
            // therefore always hash alike.
            return (Id + IdProvider).GetHashCode();
        }

        /// <summary>
        /// Each access creates a new instance, but all of them compare equal by value.
        /// </summary>
        public static ConnectionId Empty => new ConnectionId(string.Empty, 0);
    }
}
