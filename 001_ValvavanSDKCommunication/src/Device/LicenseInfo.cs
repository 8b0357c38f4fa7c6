/*
 * Holds two license flags; the internal setters each derive one flag from bit 0 of a byte.
 */
namespace Valvavan.SDK.Communication.Device
{
    public class LicenseInfo
    {
        public bool HasAnyLicenses { get; private set; }
        public bool HasActiveLicense { get; private set; }

        public LicenseInfo()
        {
        }

        public LicenseInfo(bool hasAnyLicenses, bool hasActiveLicense)
        {
            HasAnyLicenses = hasAnyLicenses;
            HasActiveLicense = hasActiveLicense;
        }

        internal void SetLicenseInfo(byte licenseInfo)
        {
            // Only bit 0 counts: 0x03 and 0x01 give true, 0x02 gives false. HasActiveLicense is
            // left unchanged.
            HasAnyLicenses = (licenseInfo & 0b0000_0001) != 0;
        }

        internal void SetLicensedFeatures(byte[] licensedFeatures)
        {
            // Reads bit 0 of the first element only; an empty array throws
            // IndexOutOfRangeException.
            HasActiveLicense = (licensedFeatures[0] & 0b0000_0001) != 0;
        }
    }
}
