namespace Oblatix.ManicTime.Shared.Screenshots;

public static class ScreenshotStorageConfigurationService
{
	/// <summary>
	/// The screenshot storage provider used when the settings name none.
	/// </summary>
	public static string DefaultProviderName { get; set; }
}
