/*
 * Message-bus payload for unlocking with a pin plus a username and domain. It is addressed by
 * sender and unlock request identifier and may be tied to a mobile device. The constructor
 * null-checks every string except the mobile device identifier.
 */
using Valvavan.MessageBus.Interfaces;
using System;

namespace Valvavan.SharedMessages.Logon
{
    public class UnlockWithVscSharedMessage : ISharedMessage
    {
        public string SenderId { get; set; }

        /// <summary>
        /// Get-only, so only the constructor can set it. Unlike the other strings, null is stored
        /// here without a check.
        /// </summary>
        public string MobileDeviceId { get; }

        public string UnlockRequestId { get; set; }
        public string Pin { get; set; }
        public string Username { get; set; }
        public string Domain { get; set; }
        public bool WaitOfflinePasswordUpdate { get; set; }

        /// <summary>
        /// waitOfflinePasswordUpdate defaults to false, so a caller that omits it gets a message
        /// with that flag off.
        /// </summary>
        public UnlockWithVscSharedMessage(string senderId, string mobileDeviceId, string unlockRequestId, 
            string pin, string username, string domain, bool waitOfflinePasswordUpdate = false)
        {
            SenderId = senderId ?? throw new ArgumentNullException(nameof(senderId));
            MobileDeviceId = mobileDeviceId;
            UnlockRequestId = unlockRequestId ?? throw new ArgumentNullException(nameof(unlockRequestId));
            Pin = pin ?? throw new ArgumentNullException(nameof(pin));
            Username = username ?? throw new ArgumentNullException(nameof(username));
            Domain = domain ?? throw new ArgumentNullException(nameof(domain));
            WaitOfflinePasswordUpdate = waitOfflinePasswordUpdate;
        }
    }
}
