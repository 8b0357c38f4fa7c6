/*
 * Gives the workstation info, its id, and whether the alarm is turned on.
 */
namespace Valvavan.SDK.Communication.Workstation
{
    public interface IWorkstationInfoProvider
    {
        WorkstationInfo GetWorkstationInfo();
        string WorkstationId { get; }
        bool IsAlarmTurnOn { get; }
    }
}
