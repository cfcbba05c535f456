using System.Security.Cryptography;
using System.Text;

namespace Oblatix.Util;

public static class Sha512Extensions
{
    /// <summary>The SHA-512 hash of the text's UTF-8 bytes, in hex.</summary>
    public static string Sha512(this string value) => Convert.ToHexString(SHA512.HashData(Encoding.UTF8.GetBytes(value)));
}
