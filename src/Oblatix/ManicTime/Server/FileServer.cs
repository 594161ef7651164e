using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server;

public static class FileServer
{
    /// <summary>
    /// Makes sure the folder that screenshot files are kept in exists.
    /// </summary>
    public static void Initialize(GlobalAppSettings appSettings) =>
        Directory.CreateDirectory(new ScreenshotsDiagnosticsService(appSettings).GetScreenshotsDir());
}
