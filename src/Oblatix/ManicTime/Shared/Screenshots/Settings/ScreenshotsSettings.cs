/*
 * Holds screenshot settings as read-only values fixed at construction; the directory, editors and
 * keep-days may each be null.
 */
namespace Oblatix.ManicTime.Shared.Screenshots.Settings;

public class ScreenshotsSettings(bool enabled, string? dir, string[]? editors, int? keepDays, bool performCleanup)
{
	public bool Enabled { get; } = enabled;

	public string? Dir { get; } = dir;

	public string[]? Editors { get; } = editors;

	public int? KeepDays { get; } = keepDays;

	public bool PerformCleanup { get; } = performCleanup;
}
