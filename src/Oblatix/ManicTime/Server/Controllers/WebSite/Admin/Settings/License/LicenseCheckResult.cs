/*
 * Carries the outcome of a license-key check back to the admin settings UI. A failure holds an
 * error code string, and a success holds the free-upgrade expiry and seat count. The shared static
 * instances cover the fixed failure codes and the all-null result.
 */
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License
{
    public class LicenseCheckResult
    {
        public string? ErrorMessage { get; }
        public DateTime? FreeUpgradeExpirationDate { get; }
        public int? Quantity { get; }

        public LicenseCheckResult(string? errorMessage, DateTime? freeUpgradeExpirationDate, int? quantity)
        {
            ErrorMessage = errorMessage;
            FreeUpgradeExpirationDate = freeUpgradeExpirationDate;
            Quantity = quantity;
        }

        /// <summary>
        /// Every property of Null is null. The controller returns it when the caller lacks the
        /// settings permission, so a null ErrorMessage by itself doesn't mean the key passed.
        /// </summary>
        public static LicenseCheckResult Null = new(null, null, null);
        public static LicenseCheckResult InvalidLicenseKey = new("Invalid", null, null);
        public static LicenseCheckResult Expired = new("Expired", null, null);
        public static LicenseCheckResult SHA1NotSupported = new("SHA1NotSupported", null, null);
    }
}
