/*
 * Sends a license blob for a slot: one slot byte truncated from the int, then the license bytes as
 * given; the reply gets only the base class checks.
 */
using Valvavan.SDK.Communication.Device.Exchange;
using Valvavan.SDK.Communication.Utils;

namespace Valvavan.SDK.Communication.Command
{
    public class LoadLicenseReply : ReplyBase
    {
        internal LoadLicenseReply(DirectCommandReply reply)
            : base(reply)
        {
        }
    }

    internal sealed class LoadLicenseCommand : DirectCommand
    {
        public LoadLicenseCommand(int slot, byte[] license)
            : base(FwCommand.LOADLICENSE)
        {
            PutValue((byte)slot);
            PutValue(license);
        }
    }
}
