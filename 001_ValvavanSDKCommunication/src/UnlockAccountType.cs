/*
 * Names the kind of OS account used for unlock, with None as the zero default.
 */
namespace Valvavan.SDK.Communication
{
    public enum UnlockAccountType
    {
        None,
        Local,
        Domain,
        Microsoft,
        AzureAD
    }
}
