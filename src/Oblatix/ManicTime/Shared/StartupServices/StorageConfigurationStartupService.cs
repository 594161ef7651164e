namespace Oblatix.ManicTime.Shared.StartupServices;

public static class StorageConfigurationStartupService
{
	/// <summary>
	/// The timeline storage provider used when the settings name none.
	/// </summary>
	public static string DefaultProviderName { get; set; }
}
