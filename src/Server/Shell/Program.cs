/*
 * Runs the server from the command line. It reads the arguments, can switch console output to JSON
 * lines, sends the application log to a file and builds one controller. When the process runs on
 * Windows and is not interactive, the Windows service host runs the controller. Otherwise the
 * server starts at once and waits for Ctrl+C or SIGTERM, then stops and shuts down. The exit code
 * is 0, or 1 when the start gives no URL.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;

namespace Server.Shell;

/// <summary>
/// Starts the server from the console until Ctrl+C or SIGTERM, or, on Windows when not interactive, as a
/// Windows service.
/// </summary>
public static class Program
{
	public static int Main(string[] args)
	{
		// Started first, so the elapsed time handed to the controller counts from the process
		// start.
		var appTime = Stopwatch.StartNew();
		var startupArguments = ServerStartupArguments.Parse(args);
		if (startupArguments.JsonConsole)
		{
			// Set before any other step writes, so every console line after this point comes out
			// as JSON.
			ConsoleWriter.Output = new JsonSerializedConsoleWriterOutput();
		}

		var appSettings = new GlobalAppSettings(startupArguments.SettingsPath);
		var fileLoggerWriter = new FileLoggerWriter(Path.Combine(appSettings.GetSnapshot().LogsDir(), "ApplicationLog.txt"));
		ApplicationLog.Writer = fileLoggerWriter;
		var controller = new WebHostController(appSettings, fileLoggerWriter, () => appTime.Elapsed);

		if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
		{
			HostEnvironment.Type = "WindowsService";
			// Only initialized here. ServiceBase.Run blocks until the service ends, and Shutdown
			// runs after that.
			controller.Initialize<Startup>(startupArguments, [], start: false);
			ServiceBase.Run(new WebHostService(controller));
			controller.Shutdown();
			return 0;
		}

		// Taken before the start, so a stop asked for during it is not lost.
		using var stopRequested = new ManualResetEventSlim();
		Console.CancelKeyPress += (_, e) =>
		{
			// Cancelling keeps the process alive, so the orderly stop below runs instead of an
			// abrupt exit.
			e.Cancel = true;
			stopRequested.Set();
		};
		using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
		{
			// Cancelling suppresses the runtime's default SIGTERM termination, so SIGTERM reaches
			// the same stop path as Ctrl+C.
			context.Cancel = true;
			stopRequested.Set();
		});

		var url = controller.Initialize<Startup>(startupArguments, [], start: true);
		// A null URL means the start failed: the server is stopped and the process exits with 1,
		// skipping Shutdown.
		if (url == null)
		{
			controller.Stop("Start failed");
			return 1;
		}

		ConsoleWriter.Info($"Listening on {url}. Press Ctrl+C to stop.", ConsoleLineEnding.NewLine, ConsoleLogging.IncludeInLogFile);
		// Blocks until either handler sets the event.
		stopRequested.Wait();

		controller.Stop("Stop requested");
		controller.Shutdown();
		return 0;
	}
}
