using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Communication.Security;
using Valvavan.SDK.Communication;
using Valvavan.SDK.Communication.HES.Client;
using Valvavan.SDK.Communication.HES.DTO;
using Valvavan.SDK.Communication.Security;
using Valvavan.SDK.Communication.Utils;
using Xunit;

namespace Valvavan.Tests
{
    // J16-J22: the SDK's utilities, called as its own code calls them (no stand-in).
    public class UtilityTests
    {
        public class Payload
        {
            public string Name { get; set; }
            public int[] Values { get; set; }
        }

        static readonly Lazy<X509Certificate2> Cert = new Lazy<X509Certificate2>(() =>
        {
            using var rsa = RSA.Create(2048);
            return new CertificateRequest(SdkCertificateUtils.CERTIFICATE_SUBJECT_NAME, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        });

        static X509Certificate2 PublicOnly => X509CertificateLoader.LoadCertificate(Cert.Value.Export(X509ContentType.Cert));

        // J16: RFC 4648 vectors, one per padding length; decoding ignores case, spaces and padding
        [Theory]
        [InlineData("f", "MY======")]
        [InlineData("foob", "MZXW6YQ=")]
        [InlineData("fooba", "MZXW6YTB")]
        public void Base32_RoundTripWithPadding(string text, string base32)
        {
            Assert.Equal(base32, Base32Encoding.ToString(Encoding.ASCII.GetBytes(text)));
            Assert.Equal(text, Encoding.ASCII.GetString(Base32Encoding.ToBytes(" " + base32.ToLowerInvariant())));
        }

        [Fact]
        public void Base32_SecretRoundTripAndInvalidInput()
        {
            var secret = Hotp.GenerateSecret();
            Assert.Equal(secret, Base32Encoding.ToBytes(Base32Encoding.ToCharArray(secret)));
            Assert.Throws<ArgumentException>(() => Base32Encoding.ToBytes("MZ1W"));
            Assert.Throws<ArgumentNullException>(() => Base32Encoding.ToBytes(""));
        }

        // J17: RFC 4226 appendix D, its secret given in Base32 as an authenticator takes it
        [Fact]
        public void Hotp_GivesRfc4226Values()
        {
            var expected = new[] { "755224", "287082", "359152", "969429", "338314", "254676", "287922", "162583", "399871", "520489" };
            var secret = Base32Encoding.ToBytes("GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ");
            using var hotp = new Hotp(secret);
            for (int i = 0; i < expected.Length; i++)
                Assert.Equal(expected[i], hotp.GenerateCode(i));

            Assert.True(hotp.VerifyCode("969429", 3));
            Assert.False(hotp.VerifyCode("969429", 4));
            Assert.False(hotp.VerifyCode("0969429", 3));
            using var hotp8 = new Hotp(secret, 8);
            Assert.Equal("84755224", hotp8.GenerateCode(0)); // 1284755224 mod 10^8
        }

        [Fact]
        public void Hotp_RejectsCodeLengthAndShortSecret()
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => new Hotp(new byte[20], 5));
            Assert.Throws<ArgumentOutOfRangeException>(() => new Hotp(new byte[20], 9));
            Assert.Throws<ArgumentException>(() => new Hotp(new byte[15]));
        }

        // J18: the salted format, through memory and file, with password and raw key
        [Fact]
        public void CryptoHelper_RoundTrips()
        {
            var password = Encoding.UTF8.GetBytes("pass word");
            var data = Enumerable.Range(1, 10).Select(i => (byte)i).ToArray();
            var encrypted = CryptoHelper.Encrypt(data, password);
            Assert.Equal(82 + 144, encrypted.Length);
            Assert.Equal(data, CryptoHelper.Decrypt(encrypted, password));

            var key = CryptoUtils.CreateRandomBuf(32);
            var payload = new Payload { Name = "n", Values = new[] { 1, 2 } };
            var back = CryptoHelper.Decrypt<Payload>(CryptoHelper.Encrypt(payload, key, CryptoKeyType.AesKey), key, CryptoKeyType.AesKey);
            Assert.Equal("n", back.Name);
            Assert.Equal(new[] { 1, 2 }, back.Values);
            // the serializer made for Payload serves again: no new serializer assembly
            int Generated() => AppDomain.CurrentDomain.GetAssemblies().Count(a => a.IsDynamic && a.GetName().Name == "Microsoft.GeneratedCode");
            var generated = Generated();
            CryptoHelper.Decrypt<Payload>(CryptoHelper.Encrypt(payload, key, CryptoKeyType.AesKey), key, CryptoKeyType.AesKey);
            Assert.Equal(generated, Generated());

            var file = Path.GetTempFileName();
            try
            {
                CryptoHelper.EncryptToFile(payload, file, password);
                Assert.Equal(payload.Values, CryptoHelper.DecryptFromFile<Payload>(file, password).Values);
                CryptoHelper.EncryptToFile(data, file, key, CryptoKeyType.AesKey);
                Assert.Equal(data, CryptoHelper.DecryptFromFile(file, key, CryptoKeyType.AesKey));
            }
            finally
            {
                File.Delete(file);
            }

            var helper = new CryptoHelper();
            var s1 = helper.EcryptString(key, "abc");
            Assert.Equal(44, s1.Length);
            Assert.NotEqual(s1, helper.EcryptString(key, "abc"));
            Assert.Equal("abc", helper.DecryptString(key, s1));
        }

        [Fact]
        public void CryptoHelper_RejectsWrongPasswordCorruptionAndVersion()
        {
            var password = Encoding.UTF8.GetBytes("right");
            var wrong = Encoding.UTF8.GetBytes("wrong");
            var bytes = CryptoHelper.Encrypt(new byte[] { 1, 2, 3 }, password);
            var obj = CryptoHelper.Encrypt(new Payload { Name = "x" }, password);

            Assert.Equal(ValvavanErrorCode.FileCorruptOrPasswordIncorrect, Assert.Throws<ValvavanException>(() => CryptoHelper.Decrypt(bytes, wrong)).ErrorCode);
            Assert.Equal(ValvavanErrorCode.FileCorruptOrPasswordIncorrect, Assert.Throws<ValvavanException>(() => CryptoHelper.Decrypt<Payload>(obj, wrong)).ErrorCode);
            Assert.Equal(ValvavanErrorCode.FileCorruptOrPasswordIncorrect, Assert.Throws<ValvavanException>(() => CryptoHelper.Decrypt(bytes.Take(100).ToArray(), password)).ErrorCode);
            bytes[0] = 2;
            Assert.Throws<NotSupportedException>(() => CryptoHelper.Decrypt(bytes, password));
        }

        [Fact]
        public void CryptoHelper_Certificate()
        {
            var data = Encoding.UTF8.GetBytes("secret");
            var encrypted = CryptoHelper.EncryptUsingCertificate(data, PublicOnly);
            Assert.Equal(data, CryptoHelper.DecryptUsingCertificate(encrypted, Cert.Value));
            Assert.Equal("Certificate not contains a private key.", Assert.Throws<Exception>(() => CryptoHelper.DecryptUsingCertificate(encrypted, PublicOnly)).Message);
        }

        [Fact]
        public void CryptoUtils_Primitives()
        {
            // RFC 6070 PBKDF2-HMAC-SHA1 vector; both overloads agree
            var salt = Encoding.ASCII.GetBytes("saltSALTsaltSALTsaltSALTsaltSALTsalt");
            var dk = Convert.FromHexString("3d2eec4fe41c849b80c8d83662c0e44a8b291a964cf2f07038");
            Assert.Equal(dk, CryptoUtils.GetPbkdf2Bytes("passwordPASSWORDpassword", salt, 4096, 25));
            Assert.Equal(dk, CryptoUtils.GetPbkdf2Bytes(Encoding.UTF8.GetBytes("passwordPASSWORDpassword"), salt, 4096, 25));
            Assert.Equal(Convert.FromHexString("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad"), CryptoUtils.GetSHA256Hash(Encoding.ASCII.GetBytes("abc")));
            var randomSalt = CryptoUtils.CreateRandomSalt(4096);
            Assert.Equal(4096, randomSalt.Length);
            Assert.DoesNotContain((byte)0, randomSalt);
            // a stream that ends early: the bytes read so far
            Assert.Equal(5, new MemoryStream(new byte[5]).ReadAllBytes(new byte[10], 0, 10));
        }

        // J19
        [Fact]
        public void SdkCertificateUtils_SignAndVerify()
        {
            var data = Convert.ToBase64String(Encoding.UTF8.GetBytes("challenge"));
            var pfx = Convert.ToBase64String(Cert.Value.Export(X509ContentType.Pfx));
            var der = Convert.ToBase64String(Cert.Value.Export(X509ContentType.Cert));

            var signature = SdkCertificateUtils.SignData(pfx, data);
            Assert.True(SdkCertificateUtils.VerifyData(der, data, signature));
            Assert.False(SdkCertificateUtils.VerifyData(der, Convert.ToBase64String(Encoding.UTF8.GetBytes("challengf")), signature));

            var bytes = new byte[] { 1, 2, 3 };
            var sig = SdkCertificateUtils.SignData(Cert.Value, bytes);
            Assert.True(SdkCertificateUtils.VerifyData(PublicOnly, bytes, sig));
            sig[0] ^= 1;
            Assert.False(SdkCertificateUtils.VerifyData(PublicOnly, bytes, sig));
        }

        // J20
        [Fact]
        public void AccountAndStringUtils()
        {
            Assert.Equal("user", AccountUtils.GetPureLogin(@".\user"));
            Assert.Equal("user", AccountUtils.GetPureLogin("AzureAD/user"));
            Assert.Equal(@"domain\user", AccountUtils.GetPureLogin(@"domain\user"));
            Assert.Equal("user@domain1", AccountUtils.GetFormattedLogin(@"domain1\user"));
            Assert.Equal("user", AccountUtils.GetFormattedLogin(@"microsoftaccount\user"));
            Assert.Equal(@"a\b\c", AccountUtils.GetFormattedLogin(@"a\b\c"));
            Assert.Equal("user", AccountUtils.GetUsernameFromDomainLogin("domain1/user"));
            Assert.Equal("app", AccountUtils.GetUsernameFromDomainLogin("app"));
            Assert.Equal(@"domain\user", @"#domain\user".RemoveSpecialSymbols());
            Assert.Equal("app", "app".RemoveSpecialSymbols());
            Assert.Equal("#app", "app".AddSpecialSymbol("#"));

            string s = "http://host";
            StringUtils.EnsureTrailingChar(ref s, "/");
            StringUtils.EnsureTrailingChar(ref s, "/");
            Assert.Equal("http://host/", s);
            StringUtils.EnsureNotTrailingChar(ref s, "/");
            StringUtils.EnsureNotTrailingChar(ref s, "/");
            Assert.Equal("http://host", s);
        }

        [Fact]
        public void UrlUtils_Domains()
        {
            Assert.True(UrlUtils.IsUrl("ftp://files"));
            Assert.False(UrlUtils.IsUrl("not a url"));
            Assert.True(UrlUtils.TryGetDomain("https://www.example.com:8443/a?b", out var domain));
            Assert.Equal("example.com:8443", domain);
            Assert.True(UrlUtils.TryGetDomain("WWW.example.com/path", out domain)); // not absolute: cut by hand
            Assert.Equal("example.com", domain);
            Assert.False(UrlUtils.TryGetDomain(" ", out domain));
            Assert.True(UrlUtils.TryGetDomainFromFomattedUrl("@https://www.example.com/x", out domain));
            Assert.Equal("@example.com", domain);
            Assert.False(UrlUtils.TryGetDomainFromFomattedUrl("#app name", out domain));
            Assert.False(UrlUtils.TryGetDomainFromFomattedUrl("", out domain));
            Assert.Null(domain);
            Assert.True(UrlUtils.TryGetUri("127.0.0.1:5000", out var uri));
            Assert.Equal("http://127.0.0.1:5000/", uri.ToString());
            Assert.False(UrlUtils.TryGetUri("http://", out uri));
        }

        [Fact]
        public void ConvertUtils_Conversions()
        {
            Assert.Equal(-2, ConvertUtils.BufToInt(new byte[] { 0xFF, 0xFE }));
            Assert.Equal("AB-01", ConvertUtils.ByteArrayToString(new byte[] { 0xAB, 0x01 }));
            Assert.Equal("ab01", ConvertUtils.ByteArrayToHexString(new byte[] { 0xAB, 0x01 }));
            Assert.Equal("01-02-", ConvertUtils.ByteArrayToHexString(new byte[] { 0, 1, 2, 3 }, 1, 2, "{0:X2}-"));
            Assert.Equal("0201", ConvertUtils.ByteArrayToHexStringReverse(new byte[] { 0, 1, 2, 3 }, 1, 2));
            Assert.Equal(unchecked((int)0x8000010A), ConvertUtils.HexStringToInt32("8000010A"));
            Assert.Throws<InvalidCastException>(() => ConvertUtils.HexStringToInt32("0102"));
            Assert.Equal(-2, ConvertUtils.HexStringToInt16("FFFE"));
            Assert.Throws<InvalidCastException>(() => ConvertUtils.HexStringToInt16("01"));
            Assert.Equal(-1, ConvertUtils.HexStringToSByte("ff"));
            Assert.Throws<InvalidCastException>(() => ConvertUtils.HexStringToSByte("0101"));
            Assert.Equal("ABC", ConvertUtils.HexStringToString("414243"));

            var time = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            Assert.Equal(1577836800u, time.ConvertToUnixTime());
            Assert.Equal(time, 1577836800u.UnixTimeToDateTime().ToUniversalTime());
            Assert.Equal(0, ConvertUtils.CompareVersions(new Version(1, 2), new Version(1, 2, 0, 0)));
            Assert.True(ConvertUtils.CompareVersions(new Version(1, 3), new Version(1, 2, 9)) > 0);
            Assert.Equal("a;b", Encoding.UTF8.GetString(ConvertUtils.ConvertHSafeAppUrlToHClient(Encoding.UTF8.GetBytes("a\nb"))));
        }

        [Fact]
        public void BitUtils_Bits()
        {
            byte b = 0;
            BitUtils.SetByte(ref b, true, false, true);
            Assert.Equal(0b101, b);
            b.SetBit(0, false);
            b.SetBit(7, true);
            Assert.Equal(0b1000_0100, b);
            Assert.True(b.GetBit(2));
            Assert.False(b.GetBit(0));

            Assert.Equal(new byte[] { 0x34, 0x12 }, BitUtils.SetIntToTwoByte(0x51234));
            Assert.Equal(new byte[] { 0x12, 0x34 }, BitUtils.SetIntToTwoByte(0x1234, true));
            Assert.Equal(255, BitUtils.GetIntFromOneByte(0xFF));
            Assert.Equal(0x010203, BitUtils.GetIntFromByteArray(new byte[] { 1, 2, 3 }));
            var text = Encoding.UTF8.GetBytes("xab\0cd");
            Assert.Equal("ab", BitUtils.GetTextFromByteArray(text, 1));
            Assert.Equal("b\0c", BitUtils.GetTextFromByteArray(text, 2, 3));
            Assert.Equal(0, BitUtils.IncrementSixthBit(63));
            Assert.Equal(63, BitUtils.DecrementSixthBit(0));
            Assert.True(BitUtils.IsArrayFiveBytesOrLess(new byte[] { 1, 2, 3, 4, 5, 0, 0 }));
            Assert.False(BitUtils.IsArrayFiveBytesOrLess(new byte[] { 1, 2, 3, 4, 5, 0, 7 }));
        }

        [Fact]
        public void UnlockAccountsKeysUtils_KeyList()
        {
            var list = UnlockAccountsKeysUtils.AddUnlockAccountKey(null, "3");
            list = UnlockAccountsKeysUtils.AddUnlockAccountKey(list, "17");
            Assert.Equal(list, UnlockAccountsKeysUtils.AddUnlockAccountKey(list, "3"));
            list = UnlockAccountsKeysUtils.AddUnlockAccountKey(list, "9");
            Assert.Equal("3\n17\n9", list);
            Assert.Equal("3\n9", UnlockAccountsKeysUtils.RemoveUnlockAccountKey(list, "17"));
            Assert.Equal(new ushort[] { 3, 0, 0 }, UnlockAccountsKeysUtils.GetKeys("3\nx\n70000"));
        }

        [Fact]
        public void SmallHelpers_ArrayBuilderIntervalAtomicBoolFlattenMessage()
        {
            var builder = new ArrayBuilder();
            builder.Add((short)-2);
            builder.Add((ushort)0x1234);
            builder.Add("é");
            Assert.Equal(new byte[] { 0xFF, 0xFE, 0x12, 0x34, 0xC3, 0xA9 }, builder.ToArray());

            // grows by the increment while below max, so it may pass max once
            var interval = new AdaptiveTimeInterval(100, 300, 500);
            Assert.Equal(new[] { 100, 400, 500, 500 }, new[] { interval.Next(), interval.Next(), interval.Next(), interval.Next() });
            Assert.Equal(100, interval.Reset());

            var flag = new AtomicBool(false);
            Assert.True(flag.TryTransitionFalseToTrue());
            Assert.False(flag.TryTransitionFalseToTrue());
            Assert.True(flag);
            Assert.True(flag.TryTransitionTrueToFalse());
            Assert.False(flag.TryTransitionTrueToFalse());
            Assert.False(flag);

            string nl = Environment.NewLine;
            var aggregate = new AggregateException(new AggregateException(new Exception("a")), new Exception("b", new Exception("hidden")));
            Assert.Equal("b" + nl + "a", aggregate.FlattenMessage()); // Flatten takes nested aggregates last
            Assert.Equal("x" + nl + "y" + nl + "z", new Exception("x", new Exception("y", new Exception("z"))).FlattenMessage());
            Assert.Equal("x", new Exception("x").FlattenMessage());
        }

        // J21
        [Fact]
        public void Exceptions_CodesMessagesAndHesResponse()
        {
            Assert.Equal(ValvavanErrorCode.BOOT_STATUS_CRC_ERROR, Assert.Throws<ValvavanException>(() => ValvavanException.ThrowBootError(0xE7)).ErrorCode);
            var boot = Assert.Throws<ValvavanException>(() => ValvavanException.ThrowBootError(0x10));
            Assert.Equal((ValvavanErrorCode.BootUnknownError, "0x10"), (boot.ErrorCode, (string)boot.Parameters.Single()));
            var fw = Assert.Throws<ValvavanException>(() => ValvavanException.ThrowFirmwareError(0xE113));
            Assert.Equal((ValvavanErrorCode.ERR_PIN_WRONG, "ERR_PIN_WRONG (E113)"), (fw.ErrorCode, fw.Message));
            fw = Assert.Throws<ValvavanException>(() => ValvavanException.ThrowFirmwareError(0xE1F0));
            Assert.Equal((ValvavanErrorCode.FwUnknownError, "0xE1F0"), (fw.ErrorCode, (string)fw.Parameters.Single()));

            Assert.Equal("HesNotConnected (259)", new HesException(ValvavanErrorCode.HesNotConnected, "ignored").Message);
            Assert.Equal("Server: boom", new HesException(ValvavanErrorCode.ThirdPartyException, "boom").Message);
            var locked = new HesException(ValvavanErrorCode.HesDeviceLocked, "ignored");
            Assert.Equal("Server: HesDeviceLocked (267)", locked.Message);

            var response = new HesResponse<int>(locked);
            Assert.Equal((ValvavanErrorCode.HesDeviceLocked, "Server: HesDeviceLocked (267)"), (response.Code, response.Message));
            response = new HesResponse<int>(new InvalidOperationException("other"));
            Assert.Equal((ValvavanErrorCode.ThirdPartyException, "other"), (response.Code, response.Message));
        }

        // J22
        [Fact]
        public void WorkstationProximitySettings_FromDto()
        {
            var settings = WorkstationProximitySettings.ConvertFromDTO(new WorkstationProximitySettingsDTO
            {
                EnableProximityLock = true,
                ProximityLockSignalLevel = 30,
                ProximityLockDelay = 15,
                EnableProximityUnlock = true,
                ProximityUnlockSignalLevel = 70,
                ProximityUnlockVaultsList = new[] { new DeviceProximitySettingsDTO { Mac = "AA:BB" }, new DeviceProximitySettingsDTO { Mac = "CC:DD" } },
                HandleBleTap = true,
                AutoConfirmDeviceForwarding = true
            });

            Assert.Equal((true, 30, 15, true, 70), (settings.EnableProximityLock, settings.ProximityLockSignalLevel, settings.ProximityLockDelay, settings.EnableProximityUnlock, settings.ProximityUnlockSignalLevel));
            Assert.Equal((true, false, false, true), (settings.HandleBleTap, settings.AllowMultipleDeviceConnections, settings.AutoForwardDevice, settings.AutoConfirmDeviceForwarding));
            Assert.True(settings.IsProximityEnabledForDevice("CC:DD"));
            Assert.False(settings.IsProximityEnabledForDevice("EE:FF"));
        }
    }
}
