/*
 * Sealed payload for updating offline auth data. It carries sender and request identifiers, an
 * optional mobile device, a char offline identifier, a HOTP secret as bytes, a code length, a
 * maximum code count, a pin, a username and a domain. Every reference argument except
 * mobileDeviceId is null-checked in parameter order.
 */
using Valvavan.MessageBus.Interfaces;
using System;

namespace Valvavan.SharedMessages.VscProvisioning
{
    public sealed class UpdateOfflineAuthDataSharedMessage : ISharedMessage
    {
        public string SenderId { get; set; }
        public string UpdateRequestId { get; set; }

        public string MobileDeviceId { get; }
        public char OfflineId { get; set; }
        /// <summary>
        /// The constructor keeps the caller's array reference rather than a copy, so later changes
        /// to that array show through this property.
        /// </summary>
        public byte[] HotpSecret { get; set; }
        /// <summary>
        /// Neither CodeLength nor MaxCodesCount is range-checked, so zero or negative values are
        /// accepted.
        /// </summary>
        public int CodeLength { get; set; }
        public int MaxCodesCount { get; set; }
        public string Pin { get; set; }
        public string Username { get; set; }
        public string Domain { get; set; }

        public UpdateOfflineAuthDataSharedMessage(
            string senderId,
            string updateRequestId,
            string mobileDeviceId,
            char offlineId,
            byte[] hotpSecret,
            int codeLength,
            int maxCodesCount,
            string pin,
            string username,
            string domain)
        {
            SenderId = senderId ?? throw new ArgumentNullException(nameof(senderId));
            UpdateRequestId = updateRequestId ?? throw new ArgumentNullException(nameof(updateRequestId));
            MobileDeviceId = mobileDeviceId;
            OfflineId = offlineId;
            HotpSecret = hotpSecret ?? throw new ArgumentNullException(nameof(hotpSecret));
            CodeLength = codeLength;
            MaxCodesCount = maxCodesCount;
            Pin = pin ?? throw new ArgumentNullException(nameof(pin));
            Username = username ?? throw new ArgumentNullException(nameof(username));
            Domain = domain ?? throw new ArgumentNullException(nameof(domain));
        }
    }
}
