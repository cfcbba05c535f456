using System.Security.Cryptography;
using System.Text;

// Stands in for the hidden routine that rebuilds a ReportSettings record's Payload and Checksum after
// a change cleared them. It decodes nothing: the payload is a SHA-256 hash of the comment and sort
// order, the checksum CryptoHelper.ComputeChecksum of the payload.
internal static class SettingsLoader
{
    public static void xaz(ReportSettings settings)
    {
        settings.Payload = SHA256.HashData(Encoding.UTF8.GetBytes(settings.Comment + settings.SortOrder));
        settings.Checksum = BitConverter.GetBytes(CryptoHelper.ComputeChecksum(settings.Payload));
    }
}
