/*
 * Curve ids start at 1, so default(Curve), which is 0, matches no member.
 */
namespace Valvavan.SDK.Communication.Security.Cryptolib_2
{
    public enum Curve
    {
        ECC_CURVE_SECP256k1 = 1,
        ECC_CURVE_SECP256r1 = 2
    }
}
