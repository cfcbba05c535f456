using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;
using Oblatix.ManicTime.Server.Licensing;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// Checks licence keys against the signing parameters of the licence resource. A key decodes to
/// the seat count (4 bytes), the free-upgrade expiry as a day number (4 bytes) and the signature
/// of the licence name followed by those 8 bytes.
/// </summary>
internal class LicenseCatalog
{
    private const int DataLength = 8;

    // Without a licence resource the parameters keep the key pair that ReportSettings makes, so
    // every key is refused.
    private readonly ReportSettings parameters = LoadParameters();

    public LicenseEntitlement? GetLicenseOwnerFromKey(string? licenseName, string? licenseKey) => CheckLicenseKey(licenseName, licenseKey);

    public LicenseEntitlement? CheckLicenseKey(string? licenseName, string? licenseKey)
    {
        byte[] bytes;
        try
        {
            bytes = CryptoHelper.DecodeBytes(licenseKey, this.parameters.Mode);
        }
        catch (FormatException)
        {
            return null;
        }

        if (bytes.Length <= DataLength)
        {
            return null;
        }

        var data = Encoding.UTF8.GetBytes(licenseName ?? string.Empty).Concat(bytes.Take(DataLength)).ToArray();
        try
        {
            if (!CryptoHelper.VerifyData(this.parameters.SigningProvider, data, bytes[DataLength..]))
            {
                return null;
            }
        }
        catch (Exception e) when (e is CryptographicException or PlatformNotSupportedException)
        {
            throw new SHA1EncryptionNotSupportedException("SHA-1 signatures can't be verified on this platform.", e);
        }

        var license = new CustomLicense(licenseKey, BitConverter.ToInt32(bytes, 0), licenseName);
        var expiryDate = DateOnly.FromDayNumber(BitConverter.ToInt32(bytes, 4));
        return new LicenseEntitlement(
            expiryDate >= DateOnly.FromDateTime(DateTime.UtcNow),
            expiryDate,
            license.Quantity,
            LicenseKeyHashGenerator.GenerateHash(license.LicenseKey));
    }

    private static ReportSettings LoadParameters()
    {
        var parameters = new ReportSettings();
#pragma warning disable CS0618 // The resource is only read when the assembly holds one.
        var xml = CryptoHelper.ReadEmbeddedValue(typeof(LicenseCatalog).Assembly, typeof(LicenseCatalog));
#pragma warning restore CS0618
        if (xml != null)
        {
            parameters.LoadFromString(xml);
        }

        return parameters;
    }
}
