using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Preferences;

public class ServerSettingsService(GlobalAppSettings appSettings)
{
    /// <summary>
    /// Reads a boolean setting now; the returned function passes that value to the callback once, when it is
    /// called with true.
    /// </summary>
    public Task<Func<bool, ValueTask>> OnceAsync(string setting, Func<bool, ValueTask<bool>> callback)
    {
        var value = appSettings.GetSnapshot().Get<bool>(setting);
        var done = false;
        return Task.FromResult<Func<bool, ValueTask>>(async run =>
        {
            if (run && !done)
            {
                done = true;
                await callback(value).ConfigureAwait(false);
            }
        });
    }
}
