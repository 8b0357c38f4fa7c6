using System;
using System.Linq;

namespace Valvavan.VscManagement
{
    public sealed class VirtualSmartcard : IVirtualSmartcard
    {
        public string DisplayName { get; }

        public string ReaderName { get; }

        public string DeviceId { get; }

        internal VirtualSmartcard(string displayName, string deviceId)
        {
            if (!char.IsDigit(deviceId.Last()))
                throw new ArgumentException("deviceId is invalid");

            DisplayName = displayName;
            DeviceId = deviceId;

            // VSC readers are always suffixed with serial number so for example "Microsoft Virtual Smart Card 0"
            ReaderName = $"Microsoft Virtual Smart Card {DeviceId.Last()}";
        }
    }
}
