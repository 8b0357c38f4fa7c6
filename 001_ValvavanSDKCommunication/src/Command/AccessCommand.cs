/*
 * Builds the ACCESS firmware command. Its payload is a fixed run of fields: key id 1, three
 * requirement flags, PIN length and retry limits, two zero reserve bytes, the current Unix time,
 * and three expiration periods. The raw key bytes follow these fields. The order of the PutValue
 * calls is the wire layout, so fields cannot be reordered or dropped without changing what the
 * firmware reads.
 */
using System;
using Valvavan.SDK.Communication.Device;
using Valvavan.SDK.Communication.Device.Exchange;
using Valvavan.SDK.Communication.Utils;

namespace Valvavan.SDK.Communication.Command
{
    internal sealed class AccessCommand : DirectCommand
    {
        public AccessCommand(DateTime ctime, byte[] key, AccessParams prm) : base(FwCommand.ACCESS)
        {
            // The cast to int truncates the Unix time to 32 bits, and BitConverter emits those
            // four bytes in the platform's byte order.
            var uTime = BitConverter.GetBytes((int)ctime.ConvertToUnixTime());

            PutValue((byte)1);                          // F1 KeyID
            PutValue(prm.MasterKeyReq);                 // F2 MasterKeyRequired
            PutValue(prm.PinReq);                       // F3 PinRequired
            PutValue(prm.ButtonReq);                    // F4 ButtonRequired
            PutValue((byte)prm.PinMinLength);           // F5 PasswordMinLenght
            PutValue((byte)prm.PinMaxTries);            // F6 PasswordMaxTries
            PutValue((byte)0);   // reserve             // F7 reserve
            PutValue((byte)0);   // reserve             // F8 reserve
            PutValue(uTime);                            // F9 UnixTime
            PutValue(prm.MasterKeyExpirationPeriod, false);   // MasterKeyExpirationPeriod
            PutValue(prm.PinExpirationPeriod, false);         // PasswordExpirationPeriod
            PutValue(prm.ButtonExpirationPeriod, false);      // ConfirmationExpirationPeriod

            PutValue(key);
        }
    }
}
