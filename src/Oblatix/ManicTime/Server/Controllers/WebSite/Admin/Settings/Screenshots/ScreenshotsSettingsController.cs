/*
 * Exposes an authorized admin API that reads and writes the global screenshot settings. Both
 * actions assert the EditScreenshotsSettings operation on the caller's token before touching any
 * settings. Reads go through a snapshot of the global settings. Writes go through a global-scope
 * updater whose changes are committed before it is disposed. When authentication is OpenIdConnect,
 * the read returns only the enabled flag and the write changes nothing.
 */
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

    public ScreenshotsSettingsController(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        IGlobalAppSettingsSnapshot appSettingsSnapshot,
        GlobalAppSettings globalAppSettings)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _appSettingsSnapshot = appSettingsSnapshot;
        _globalAppSettings = globalAppSettings;
    }

    [HttpGet("")]
    public ScreenshotsSettingsViewModel GetScreenshotsSettings(CancellationToken cancellationToken)
    {
        var snapshot = _globalAppSettings.GetSnapshot();
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);
        var settings = snapshot.GetScreenshotsSettings();
        // Under OpenIdConnect, Dir and KeepDays are never set, so they reach the client as null
        // and only Enabled carries a value.
        return snapshot.AuthenticationType() != "OpenIdConnect" ?
            new ScreenshotsSettingsViewModel
            {
                Enabled = settings.Enabled,
                KeepDays = settings!.KeepDays,
                Dir = settings.Dir,
            } :
            new ScreenshotsSettingsViewModel
            {
                Enabled = settings.Enabled,
            };
    }

    [HttpPost("")]
    public async Task SaveScreenshotsSettings(bool screenshotsEnabled, string? path, bool isPathDefault, int? daysLimitValue)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);
        if (_appSettingsSnapshot.AuthenticationType() != "OpenIdConnect")
        {
            // Enabling replaces the whole screenshot settings object, while disabling only sets
            // the enabled flag, so a disable leaves the stored directory and retention as they
            // were.
            if (screenshotsEnabled)
            {
                using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
                // isPathDefault takes precedence over path: with isPathDefault true and path
                // "D:\shots", dir is stored as null. editors is always null and performCleanup
                // always true here, and a null daysLimitValue is passed through as a null
                // keepDays.
                updater.SetScreenshotsSettings(new ScreenshotsSettings(
                    enabled: true,
                    dir: isPathDefault ? null : path,
                    editors: null,
                    keepDays: daysLimitValue,
                    performCleanup: true));
                await updater.CommitAsync(CancellationToken.None);
            }
            else
            {
                using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
                updater.SetScreenshotsEnabled(screenshotsEnabled);
                await updater.CommitAsync(CancellationToken.None);
            }
        }
    }
}

/// <summary>
/// Response body of the GET action; Dir and KeepDays stay null when authentication is
/// OpenIdConnect.
/// </summary>
public class ScreenshotsSettingsViewModel
{
    public bool Enabled { get; set; }
    public string? Dir { get; set; }
    public int? KeepDays { get; set; }
}
