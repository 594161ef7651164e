/*
 * The kinds of entry a console output can be given.
 */
namespace Oblatix.ManicTime.Shared.ConsoleWriting;

public enum ConsoleWriterEntryType
{
	Info,
	Error,
	Debug,
}
