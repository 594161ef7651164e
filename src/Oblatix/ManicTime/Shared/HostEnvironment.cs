namespace Oblatix.ManicTime.Shared;

public static class HostEnvironment
{
	/// <summary>
	/// How the server process is hosted: Console, or WindowsService when the service manager runs it.
	/// </summary>
	public static string Type { get; set; } = "Console";
}
