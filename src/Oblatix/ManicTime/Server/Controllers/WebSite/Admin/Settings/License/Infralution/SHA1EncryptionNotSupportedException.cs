/*
 * Defines an exception type for licensing code that adds no state of its own, passing any message
 * and inner exception straight to the base Exception constructors.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;

/// <summary>
/// Licensing Exception - SHA-1 Encryption is not supported
/// </summary>

public class SHA1EncryptionNotSupportedException : Exception
{
    #region Constructors

    public SHA1EncryptionNotSupportedException()
    {
    }

    public SHA1EncryptionNotSupportedException(string message) : base(message)
    {
    }

    /// <summary>
    /// Wrapping keeps the underlying failure available through InnerException.
    /// </summary>
    public SHA1EncryptionNotSupportedException(string message, Exception inner) : base(message, inner)
    {
    }

    #endregion Constructors
}
