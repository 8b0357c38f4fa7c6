/*
 * Names event severity levels, numbered by order: Info 0, Error 1, Warning 2.
 */
namespace Valvavan.SDK.Communication
{
    public enum WorkstationEventSeverity
    {
        Info,
        Error,
        Warning
    }
}
