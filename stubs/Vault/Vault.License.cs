/*
 * Stands in for the vault firmware's licence slots:
 *   QUERYLICENSE [slot]            -> QUERYLICENSEREPLY [licence, 128 bytes], or ERR_NO_LICENSE for an empty slot
 *   LOADLICENSE  [slot][licence]   -> SUCCESS once the maker's signature in the licence checks out
 * The licence check stays in force: the stand-in cannot verify the maker's signature, so it takes no licence
 * (ERR_INVALID_LICENSE) and every slot stays empty.
 */
using Valvavan.SDK.Communication;

namespace Valvavan.Stubs.Vault
{
    public sealed partial class Vault
    {
        const int LicenseSlots = 8;

        [VaultCommand(FwCommand.QUERYLICENSE)]
        VaultReply QueryLicense(VaultRequest request)
        {
            if (request.Data.Length != 1 || request.Data[0] >= LicenseSlots)
                throw new ValvavanException(ValvavanErrorCode.ERR_INVALID_PARAMETER);
            throw new ValvavanException(ValvavanErrorCode.ERR_NO_LICENSE);
        }

        [VaultCommand(FwCommand.LOADLICENSE)]
        VaultReply LoadLicense(VaultRequest request)
        {
            if (request.Data.Length < 2 || request.Data[0] >= LicenseSlots)
                throw new ValvavanException(ValvavanErrorCode.ERR_INVALID_PARAMETER);
            throw new ValvavanException(ValvavanErrorCode.ERR_INVALID_LICENSE);
        }
    }
}
