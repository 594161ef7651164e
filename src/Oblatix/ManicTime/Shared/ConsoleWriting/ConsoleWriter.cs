using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.ConsoleWriting;

public static class ConsoleWriter
{
	/// <summary>
	/// Where console lines go; plain console text when none is set.
	/// </summary>
	public static IConsoleWriterOutput Output { get; set; }

	public static void Info(string entry, ConsoleLineEnding lineEnding, ConsoleLogging logging)
	{
		if (Output != null)
		{
			Output.Write(ConsoleWriterEntryType.Info, entry, lineEnding);
		}
		else
		{
			Console.Write(lineEnding == ConsoleLineEnding.NewLine ? entry + Environment.NewLine : entry);
		}

		if (logging == ConsoleLogging.IncludeInLogFile)
		{
			ApplicationLog.WriteInfo(entry);
		}
	}
}
