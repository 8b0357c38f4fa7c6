/*
 * Names operating systems, with None at zero as the default value.
 */
namespace Valvavan.SDK.Communication
{
    public enum OSCode
    {
        None,
        Windows,
        MacOS,
        Android,
        iOS,
        Linux,
    }
}
