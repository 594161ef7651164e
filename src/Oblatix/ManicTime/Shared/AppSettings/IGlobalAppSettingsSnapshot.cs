namespace Oblatix.ManicTime.Shared.AppSettings;

public interface IGlobalAppSettingsSnapshot
{
	/// <summary>
	/// The value at a dotted path such as "screenshots.keepDays", or the type's default when it is not set.
	/// </summary>
	T Get<T>(string path);
}
