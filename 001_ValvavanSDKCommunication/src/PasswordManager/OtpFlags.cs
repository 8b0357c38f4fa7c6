namespace Valvavan.SDK.Communication.PasswordManager
{
    /// <summary>
    /// Parameters of an OTP secret kept in its record: hash algorithm and code length.
    /// </summary>
    public class OtpFlags
    {
        public HashAlgoritmCode HashAlgorithm { get; set; }

        public bool IsEightDigits { get; set; }
    }
}
