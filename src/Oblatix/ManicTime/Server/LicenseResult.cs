namespace Oblatix.ManicTime.Server;

/// <summary>
/// A licence account with the entitlement its key grants.
/// </summary>
internal record LicenseResult(LicenseInfo Info, LicenseEntitlement Key)
{
    public const int TrialSeats = 5;

    /// <summary>
    /// No valid licence: the trial.
    /// </summary>
    public static readonly LicenseResult Invalid = new(new LicenseInfo(LicenseKind.Trial, null, null), new LicenseEntitlement(false, null, TrialSeats, null));
}
