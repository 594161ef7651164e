/*
 * One shared instance exposing the main assembly's version as text, or null without one.
 */
namespace Oblatix.ManicTime.Shared.SystemInformation;

public class SystemInfo
{
	public static SystemInfo Current { get; } = new();

	public string ApplicationVersionString { get; } = MainAssembly.Current.GetName().Version?.ToString();
}
