/*
 * Values 1 to 9 count presses, with Multi covering more than eight; long presses start at 0x10,
 * apart from the counts.
 */
namespace Valvavan.SDK.Communication
{
    //the codes and their meaning have analogous definitions in the FW sources (common_defs.h)
    public enum ButtonPressCode : int
    {
        None = 0,
        Single = 1,
        Double = 2,
        Triple = 3,

        Quad = 4,
        Penta = 5,
        Hexa = 6,
        Hepta = 7,
        Octa = 8,
        Multi = 9,

        Long = 0x10,
        SuperLong = 0x11
    }
}
