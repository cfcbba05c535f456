/*
 * Reads and writes two root keys of the global settings. The screenshot settings are read through
 * a snapshot and written through an updater, and the deployment file is only read.
 */
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.Screenshots.Settings;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// The screenshot settings and the deployment file, each a root key of the global settings.
/// </summary>
public static class ScreenshotsAndSetupSettingsExtensions
{
    private const string ScreenshotsSettingsKey = "ScreenshotsSettings";
    private const string DeploymentContentKey = "DeploymentContent";

    public static ScreenshotsSettings GetScreenshotsSettings(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<ScreenshotsSettings>(ScreenshotsSettingsKey);

    public static void SetScreenshotsSettings(this IGlobalAppSettingsUpdater settings, ScreenshotsSettings value) =>
        settings.Set(ScreenshotsSettingsKey, value);

    public static void SetScreenshotsEnabled(this IGlobalAppSettingsUpdater settings, bool enabled)
    {
        ScreenshotsSettings? current = settings.Get<ScreenshotsSettings>(ScreenshotsSettingsKey);
        // Only the enabled flag changes. The folder and keep days come from the stored value, and
        // with nothing stored both stay null, so the defaults apply.
        settings.SetScreenshotsSettings(new ScreenshotsSettings(enabled, current?.Dir, keepDays: current?.KeepDays));
    }

    public static DeploymentFileDto? GetDeploymentContent(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<DeploymentFileDto>(DeploymentContentKey);
}
