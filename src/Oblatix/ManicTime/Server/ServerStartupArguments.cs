namespace Oblatix.ManicTime.Server;

/// <summary>
/// The start's arguments: "--settings path" names the settings file (default: appsettings.json beside the
/// program), "--json-console" writes console lines as JSON for a launcher.
/// </summary>
public record ServerStartupArguments(string SettingsPath, bool JsonConsole)
{
    public static ServerStartupArguments Parse(string[] args)
    {
        var settingsIndex = Array.IndexOf(args, "--settings");
        return new ServerStartupArguments(
            settingsIndex >= 0 ? args[settingsIndex + 1] : Path.Combine(AppContext.BaseDirectory, "appsettings.json"),
            args.Contains("--json-console"));
    }
}
