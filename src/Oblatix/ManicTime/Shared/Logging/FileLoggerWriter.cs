/*
 * Writes log lines to one file, each stamped with the UTC time, the level and the category. It
 * serves direct callers and also acts as an ILoggerProvider whose loggers forward to it. A lock
 * serializes the appends within the process.
 */
namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// Appends log lines to one file; as a logger provider it takes the web host's logs too.
/// </summary>
public class FileLoggerWriter(string path) : ILoggerProvider
{
	private readonly object _syncRoot = new();

	public string Path { get; } = path;

	public void Write(LogLevel level, string category, string message)
	{
		lock (_syncRoot)
		{
			File.AppendAllText(Path, $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} {level} {category}: {message}{Environment.NewLine}");
		}
	}

	public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

	/// <summary>
	/// There is nothing to release, because each write opens and closes the file.
	/// </summary>
	public void Dispose()
	{
	}

	private sealed class FileLogger(FileLoggerWriter writer, string category) : ILogger
	{
		public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;

		/// <summary>
		/// Trace and Debug entries are dropped.
		/// </summary>
		public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

		public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
		{
			if (IsEnabled(logLevel))
			{
				// An exception's full text follows the message on new lines.
				writer.Write(logLevel, category, formatter(state, exception) + (exception == null ? "" : Environment.NewLine + exception));
			}
		}
	}
}
