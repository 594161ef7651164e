using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Host.WindowsService;

public static class WindowsServiceHelper
{
    public static string ServiceName { get; private set; } = "TimeTrackingServer";

    /// <summary>
    /// Takes the service name from the settings when they name one.
    /// </summary>
    public static void Initialize(GlobalAppSettings appSettings) =>
        ServiceName = appSettings.GetSnapshot().Get<string>("windowsService.name") ?? ServiceName;
}
