using System.Globalization;

namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// The server's application log; lines go to the file writer set at start, and nowhere before it.
/// </summary>
public static class ApplicationLog
{
	public static FileLoggerWriter Writer { get; set; }

	public static void WriteInfo(string format, params object[] args) =>
		Writer?.Write(LogLevel.Information, nameof(ApplicationLog), args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args));

	public static void WriteInfo(object entry) => WriteInfo(entry.ToString());

	public static void WriteError(Exception exception) => Writer?.Write(LogLevel.Error, nameof(ApplicationLog), exception.ToString());
}
