namespace Valvavan.SDK.Communication.HES.DTO
{
    /// <summary>
    /// Workstation's answer to the HES token challenge: the challenge and its signature by the workstation's certificate.
    /// </summary>
    public class TokenCredentialsDTO
    {
        public string RecipientId { get; set; }
        public string TokenChallenge { get; set; }
        public string Signature { get; set; }
    }
}
