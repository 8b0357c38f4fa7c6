/*
 * Gives a two-digit number for each model label; by the enum's name, these begin serial numbers.
 */
namespace Valvavan.SDK.Communication
{
    public enum DevicesSerialNumbersBeginnings
    {
        ST102 = 20,
        ST103 = 30,
        ST104 = 41,
        ST105 = 50,
    }
}
