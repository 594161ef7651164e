/*
 * Gives names to settings paths, so callers read and write them through snapshots and updaters
 * without repeating the key strings. The getters return the type's default when a key is unset,
 * for example null for a missing deployment section.
 */
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.Screenshots.Settings;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Named readers and writers over the settings file; relative folders resolve against the program's folder.
/// </summary>
public static class GlobalAppSettingsExtensions
{
	/// <summary>
	/// GetFullPath with a base keeps absolute paths and joins relative ones to the program folder,
	/// so "data" under base "C:\App\" becomes "C:\App\data". An unset dataDir throws.
	/// </summary>
	public static string DataDir(this IGlobalAppSettingsSnapshot snapshot) =>
		Path.GetFullPath(snapshot.Get<string>("dataDir"), AppContext.BaseDirectory);

	public static string LogsDir(this IGlobalAppSettingsSnapshot snapshot) =>
		Path.GetFullPath(snapshot.Get<string>("logsDir"), AppContext.BaseDirectory);

	public static DateTime? MinActivityDate(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<DateTime?>("minActivityDate");

	public static string AuthenticationType(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("authenticationType");

	/// <summary>
	/// False when it is unset.
	/// </summary>
	public static bool MultitenancyEnabled(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<bool>("multitenancy.enabled");

	public static ScreenshotsSettings GetScreenshotsSettings(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<ScreenshotsSettings>("screenshots");

	public static DeploymentFileDto? GetDeploymentContent(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<DeploymentFileDto>("deployment");

	public static ClientSettingsJson GetClientSettings(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<ClientSettingsJson>("clientSettings");

	public static void SetClientSettings(this IGlobalAppSettingsUpdater updater, ClientSettingsJson value) => updater.Set("clientSettings", value);

	public static void SetScreenshotsSettings(this IGlobalAppSettingsUpdater updater, ScreenshotsSettings value) => updater.Set("screenshots", value);

	/// <summary>
	/// The dotted path changes only enabled inside the screenshots object, while
	/// SetScreenshotsSettings replaces the whole object.
	/// </summary>
	public static void SetScreenshotsEnabled(this IGlobalAppSettingsUpdater updater, bool value) => updater.Set("screenshots.enabled", value);
}
