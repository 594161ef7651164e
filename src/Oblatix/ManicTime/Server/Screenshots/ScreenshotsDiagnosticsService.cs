/*
 * Finds the screenshots folder, from the screenshot settings or else a screenshots subfolder of
 * the data directory, and deletes a user's subfolder.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>
/// Screenshots on local disk: one folder a user under the screenshots folder.
/// </summary>
public class ScreenshotsDiagnosticsService(GlobalAppSettings appSettings)
{
    public string GetScreenshotsDir()
    {
        var snapshot = appSettings.GetSnapshot();
        return snapshot.GetScreenshotsSettings()?.Dir ?? Path.Combine(snapshot.DataDir(), "screenshots");
    }

    public Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
    {
        var dir = Path.Combine(GetScreenshotsDir(), userId);
        // With no folder nothing happens; the recursive delete runs synchronously, so the returned
        // task is already complete.
        if (Directory.Exists(dir))
        {
            Directory.Delete(dir, true);
        }

        return Task.CompletedTask;
    }
}
