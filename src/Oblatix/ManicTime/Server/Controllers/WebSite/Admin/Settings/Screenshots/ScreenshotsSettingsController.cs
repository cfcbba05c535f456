/*
 * Serves the admin screenshot settings under ui-api/screenshotsSettings, letting a caller with the
 * screenshot-settings permission read and save them. Reading returns the storage folder and
 * retention days only when authentication is not OpenID Connect; otherwise it returns only the
 * enabled flag. Saving goes through a global-scope updater that is committed inside its using
 * block. Under OpenID Connect, saving changes nothing.
 */
using Oblatix.CodeGeneration;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Screenshots;

[Route("ui-api/screenshotsSettings")]
[Authorize]
public class ScreenshotsSettingsController : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
    private readonly GlobalAppSettings _globalAppSettings;

    public ScreenshotsSettingsController(IAuthorizationTokenAccessor authorizationTokenAccessor,
        IGlobalAppSettingsSnapshot appSettingsSnapshot, GlobalAppSettings globalAppSettings)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _appSettingsSnapshot = appSettingsSnapshot;
        _globalAppSettings = globalAppSettings;
    }

    [HttpGet]
    [Route("")]
    public ScreenshotsSettingsViewModel GetScreenshotsSettings(CancellationToken cancellationToken)
    {
        // Takes a snapshot from the settings service on each request rather than using the
        // snapshot injected into the constructor.
        IGlobalAppSettingsSnapshot settings = _globalAppSettings.GetSnapshot();

        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);

        ScreenshotsSettings screenshotsSettings = settings.GetScreenshotsSettings();
        
        // Under OpenID Connect, Dir and KeepDays keep their null defaults, so the client sees only
        // whether screenshots are on.
        if (settings.AuthenticationType() != AuthenticationType.OpenIdConnect)

            return new ScreenshotsSettingsViewModel()
            {
                Enabled = screenshotsSettings.Enabled,
                KeepDays = screenshotsSettings.KeepDays,
                Dir = screenshotsSettings.Dir,
            };

        return new ScreenshotsSettingsViewModel()
        {
            Enabled = screenshotsSettings.Enabled,
        };
    }

    [HttpPost]
    [Route("")]
    public async Task SaveScreenshotsSettings(bool screenshotsEnabled, string path, bool isPathDefault, int? daysLimitValue)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);

        // This check reads the snapshot injected at construction, not a new one from
        // _globalAppSettings.
        if (_appSettingsSnapshot.AuthenticationType() != AuthenticationType.OpenIdConnect)
        {
            // Enabling replaces the whole screenshot settings object. Disabling calls
            // SetScreenshotsEnabled alone, without passing the posted path or day limit.
            if (screenshotsEnabled)
            {
                using (IGlobalAppSettingsUpdater settings =
                             await _globalAppSettings.GetUpdaterForGlobalScopeAsync())

                {
                    // A default path is stored as null, so when isPathDefault is true the posted
                    // path is discarded. A null daysLimitValue is passed through unchanged as
                    // keepDays.
                    settings.SetScreenshotsSettings(new ScreenshotsSettings( 
                        true, 
                        isPathDefault ? null : path,
                        keepDays: daysLimitValue
                    ));
                    // Committed before the updater is disposed at the end of the using block.
                    await settings.CommitAsync();
                }
               
            }
            else
            {
                using (IGlobalAppSettingsUpdater settings =
                             await _globalAppSettings.GetUpdaterForGlobalScopeAsync())

                {
                    settings.SetScreenshotsEnabled(screenshotsEnabled);
                    await settings.CommitAsync();
                }
            }
        }
    }
}

/// <summary>
/// Response shape for the GET action; Dir and KeepDays stay null when authentication is OpenID
/// Connect.
/// </summary>
public class ScreenshotsSettingsViewModel
{
    public bool Enabled { get; set; }
    public string Dir { get; set; }
    public int? KeepDays { get; set; }
}
