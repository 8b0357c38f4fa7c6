/*
 * Gives 16-bit item identifiers; only PcUnlockCredentials, value 1, is defined.
 */
namespace Valvavan.SDK.Communication
{
    public enum BondVirtualTable1Item : ushort
    {
        PcUnlockCredentials = 1
    }
}
