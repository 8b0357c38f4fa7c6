namespace Valvavan.SDK.Communication.Workstation
{
    public class MobileClientInfo
    {
        public string Id { get; set; }
        public string PhoneName { get; set; }
        public string AppVersion { get; set; }
        public string OsName { get; set; }
        public string OsVersion { get; set; }
        public string OsBuild { get; set; }
        public string IP { get; set; }
        public string MAC { get; set; }
        public string[] Users { get; set; }
    }
}
