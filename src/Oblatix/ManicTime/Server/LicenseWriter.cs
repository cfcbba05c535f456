/*
 * Writes the licence account into the global settings file under the Licensing key. It holds the
 * global settings lock while writing and releases it when the updater is disposed.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// Saves the licence account in the global settings, in the form LicenseInfo.Parse reads.
/// </summary>
internal class LicenseWriter
{
    private readonly GlobalAppSettings settings;

    public LicenseWriter(GlobalAppSettings settings)
    {
        this.settings = settings;
    }

    public async Task SaveLicenseInfoAsync(LicenseInfo info, CancellationToken cancellationToken)
    {
        // A migration account is saved as a fixed marker string instead of its formatted form.
        var value = info.Kind == LicenseKind.Migration ? "[CURRENT_OS_USER]" : info.Format();

        using var updater = await this.settings.GetUpdaterAsync(SettingsScope.Global, cancellationToken).ConfigureAwait(false);
        updater.Set(LicensingSettings.RootKey, new LicensingSettings { License = value });
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
