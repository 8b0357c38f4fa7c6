/*
 * Immutable result of a successful native create call, returned by VscManager.CreateSmartcard.
 */
namespace Valvavan.VscManagement
{
    public sealed class CreateSmartcardOutput
    {
        public string VscInstanceId { get; }

        public string VscName { get; }

        public bool RebootRequired { get; }

        public CreateSmartcardOutput(string vscInstanceId, string vscName, bool reboot)
        {
            VscInstanceId = vscInstanceId;
            VscName = vscName;
            RebootRequired = reboot;
        }
    }
}
