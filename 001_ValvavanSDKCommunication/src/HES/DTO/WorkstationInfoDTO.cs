using Valvavan.SDK.Communication.Workstation;

namespace Valvavan.SDK.Communication.HES.DTO
{
    /// <summary>
    /// Workstation information sent to the HES on registration, with the public certificate the HES verifies the workstation's signatures against.
    /// </summary>
    public class WorkstationInfoDTO
    {
        public string Id { get; set; }
        public string MachineName { get; set; }
        public string Domain { get; set; }
        public string AppVersion { get; set; }
        public string OsName { get; set; }
        public string OsVersion { get; set; }
        public string OsBuild { get; set; }
        public string MAC { get; set; }
        public string Certificate { get; set; }

        public WorkstationInfoDTO(WorkstationInfo workstationInfo)
        {
            Id = workstationInfo.Id;
            MachineName = workstationInfo.MachineName;
            Domain = workstationInfo.Domain;
            AppVersion = workstationInfo.AppVersion;
            OsName = workstationInfo.OsName;
            OsVersion = workstationInfo.OsVersion;
            OsBuild = workstationInfo.OsBuild;
            MAC = workstationInfo.MAC;
        }
    }
}
