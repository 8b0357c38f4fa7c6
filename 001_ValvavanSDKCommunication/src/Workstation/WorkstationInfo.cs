namespace Valvavan.SDK.Communication.Workstation
{
    //WorkstationInfo, for example, can be used by a bluetooth client app, 
    //to find out what machine it is authenticating to in various situations. 
    public class WorkstationInfo
    {
        public string Id { get; set; }
        public string MachineName { get; set; }
        public string Domain { get; set; }
        public string AppVersion { get; set; }
        public string OsName { get; set; }
        public string OsVersion { get; set; }
        public string OsBuild { get; set; }
        public string MAC { get; set; }
    }
}
