namespace Valvavan.SDK.Communication.Utils
{
    public struct Credentials
    {
        public string Name { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        public string PreviousPassword { get; set; }

        public bool IsEmpty => (Login == null) || (Password == null);
    }
}
