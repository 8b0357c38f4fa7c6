/*
 * Result of a successful delete, carrying only the native reboot flag.
 */
namespace Valvavan.VscManagement
{
    public sealed class DeleteSmartcardOutput
    {
        public bool RebootRequired { get; }

        public DeleteSmartcardOutput(bool reboot)
        {
            RebootRequired = reboot;
        }
    }
}
