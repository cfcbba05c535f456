/*
 * Turns a license key into the Base64 text of the MD5 digest of its UTF-8 bytes, reusing one
 * static hash instance for each call.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Server.Licensing
{
    public static class LicenseKeyHashGenerator
    {
        public static string GenerateHash(string licenseKey)
        {
            var licenseKeyBytes = Encoding.UTF8.GetBytes(licenseKey);
            var hashBytes = HashAlgorithm.ComputeHash(licenseKeyBytes);
            // The 16-byte MD5 digest always encodes to 24 Base64 characters, ending in "==".
            var hash = Convert.ToBase64String(hashBytes);
            return hash;
        }

        private static readonly HashAlgorithm HashAlgorithm = MD5.Create();
    }
}
