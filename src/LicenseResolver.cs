using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Resolves the license from the global settings.
/// </summary>
internal class LicenseResolver
{
    private readonly GlobalAppSettings settings;
    private readonly LicenseCatalog service;

    /// <summary>
    /// Initializes a new instance of the <see cref="LicenseResolver"/> class.
    /// </summary>
    /// <param name="settings">The global settings.</param>
    /// <param name="service">The license catalog.</param>
    public LicenseResolver(GlobalAppSettings settings, LicenseCatalog service)
    {
        this.settings = settings;
        this.service = service;
    }

    /// <summary>
    /// Resolves the license from the global license setting.
    /// </summary>
    /// <returns>The resolved license, or null.</returns>
    public LicenseResult? Resolve()
    {
        // Only the global scope is read, so per-user settings never affect the license.
        var settingsDto = this.settings.GetSnapshotForGlobalScope(null, false).GetClientSettings().DeserializeGlobal();
        var licensingSettings = settingsDto?.Licensing;

        // Missing licensing settings fail here rather than being treated as no license.
        ArgumentChecks.NotNull(licensingSettings);

        var value = LicenseInfo.Parse(licensingSettings?.License);

        if (value is null)
        {
            return null;
        }

        // The current-user marker is never looked up in the catalog and always resolves to an
        // invalid result.
        if (value.Kind == LicenseKind.Migration)
        {
            return LicenseResult.Invalid;
        }

        var key = this.service.GetLicenseOwnerFromKey(value.Key, value.Value);

        // An account with no matching owner resolves to null, the same as no license setting.
        if (key is null)
        {
            return null;
        }

        return new LicenseResult(value, key);
    }
}
