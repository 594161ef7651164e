/*
 * Writes info and error console entries to standard output as one JSON object per line, holding
 * the entry type and the line text. Fragments written with a continue-on-line ending are buffered
 * and joined into the next entry that ends with a newline. Other entry types are dropped.
 */
using System;
using System.Text;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.ConsoleWriting;

public class JsonSerializedConsoleWriterOutput : IConsoleWriterOutput
{
	public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
	{
		// The lock makes each call's append, and its flush-and-clear step, atomic against other
		// callers sharing the buffer.
		lock (_syncRoot)
		{
			if (entryType is not (ConsoleWriterEntryType.Info or ConsoleWriterEntryType.Error))
			{
				return;
			}

			_continueOutputBuffer.Append(entry);

			switch (lineEnding)
			{
				case ConsoleLineEnding.NewLine:
					Console.WriteLine(
						                     JsonConvert.SerializeObject(
						                                                 new
						                                                 {
							                                                 Type = entryType.ToString(),
							                                                 Line = _continueOutputBuffer.ToString(),
						                                                 }));
					_continueOutputBuffer.Clear();
					break;
				case ConsoleLineEnding.ContinueOnLine:
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(lineEnding), lineEnding, null);
			}
		}
	}
	private readonly object _syncRoot = new();
	private readonly StringBuilder _continueOutputBuffer = new();
}
