/*
 * Whether console text is also written to the application log.
 */
namespace Oblatix.ManicTime.Shared.ConsoleWriting;

public enum ConsoleLogging
{
	ConsoleOnly,
	IncludeInLogFile,
}
