/*
 * Drives the server host lifecycle. Initialize sets the working directory, creates the data and
 * log folders, builds the dependency container, resolves the web host and startup service
 * controller, and optionally starts them. Start runs the startup services before the host. Stop
 * tears down in the reverse order and logs errors rather than throwing. Initialize may succeed
 * only once, and Start needs it to have run. Stop tolerates a missing host or controller.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Autofac;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Host.WindowsService;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Logging.LogEntries;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.SystemInformation;
using Microsoft.Extensions.DependencyInjection;
using RuntimeInformation = System.Runtime.InteropServices.RuntimeInformation;

namespace Server.Shell;

public class WebHostController
{
	public WebHostController(GlobalAppSettings appSettings, FileLoggerWriter fileLoggerWriter,
		Func<TimeSpan> getAppTime)
	{
		_appSettings = appSettings;
		_fileLoggerWriter = fileLoggerWriter;
		_getAppTime = getAppTime;
	}

	public void Stop(string reason)
	{
		try
		{
			using (Profiler.NewTask("WebHostController.Stop"))
			{
				// Each teardown step goes through ExecuteAndLogError, so a failure in one step
				// does not skip the steps after it.
				ExecuteAndLogError(
				                   () =>
				                   {
					                   // With no host there is nothing to stop, so only the reason
					                   // is logged.
					                   if (_webHost == null)
					                   {
						                   ApplicationLog.WriteInfo($"Stopping server ({reason})...");
					                   }
					                   else
					                   {
						                   _webHost.Stop(reason);
					                   }
				                   });

				ExecuteAndLogError(
				                   () =>
				                   {
					                   // Only a host that implements IDisposable is disposed and
					                   // cleared, so a repeated Stop finds no host and just logs.
					                   if (_webHost is IDisposable webHost)
					                   {
						                   webHost.Dispose();
						                   _webHost = null;
					                   }
				                   });

				ExecuteAndLogError(
				                   () =>
				                   {
					                   // The token caps the wait for startup services at three
					                   // minutes, while the services get a one-minute argument. If
					                   // the token fires, Wait throws OperationCanceledException,
					                   // which is then logged.
					                   var cancellationTokenSource = new CancellationTokenSource();
					                   cancellationTokenSource.CancelAfter(TimeSpan.FromMinutes(3));

					                   _startupServiceController?.StopAllServicesAsync(
						                        TimeSpan.FromMinutes(1), cancellationTokenSource.Token)
					                                             .Wait(cancellationTokenSource.Token);
				                   });
			}

			// This runs after the profiling scope above has closed, so the Stop task ends before
			// the profiler stops.
			ExecuteAndLogError(() => { ProfilerController.Stop(_getAppTime); });
		}
		finally
		{
			// The stopped message is written even if a step outside ExecuteAndLogError throws.
			ConsoleWriter.Info($"ManicTime Server {SystemInfo.Current.ApplicationVersionString} stopped.",
			                   ConsoleLineEnding.NewLine, ConsoleLogging.IncludeInLogFile);
		}
	}

	private void ExecuteAndLogError(Action a)
	{
		try
		{
			a();
		}
		catch (Exception e)
		{
			ApplicationLog.WriteError(e);
		}
	}

	public string Initialize<TStartup>(ServerStartupArguments startupArguments,
		Assembly[] additionalControllerAssemblies, bool start) where TStartup : class
	{
		if (_serviceProvider != null)
		{
			throw new InvalidOperationException("Already initialized.");
		}

		// Relative paths then resolve against the main assembly's folder rather than the folder
		// the process was launched from.
		Directory.SetCurrentDirectory(Path.GetDirectoryName(MainAssembly.Current.Location));

		if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
		{
			WindowsServiceHelper.Initialize(_appSettings);
		}

		FileServer.Initialize(_appSettings);

		IGlobalAppSettingsSnapshot settingsSnapshot = _appSettings.GetSnapshot();

		EnsureDirectoryExists(settingsSnapshot.DataDir());
		EnsureDirectoryExists(settingsSnapshot.LogsDir());

		try
		{
			Console.WriteLine(
			                  $"ManicTime Server {SystemInfo.Current.ApplicationVersionString} started.");

			StorageConfigurationStartupService.DefaultProviderName = "SQLite";
			ScreenshotStorageConfigurationService.DefaultProviderName = "LocalDisk";

			var configurator = AutofacConfiguratorFactory.Create(_appSettings, startupArguments);

			// Setting _serviceProvider arms the already-initialized guard. If configuration
			// throws, the field stays null and Initialize can be called again.
			_serviceProvider = configurator.Configure();

			_webHost = _serviceProvider.GetRequiredService<IWebHost>();
			_startupServiceController = _serviceProvider.GetRequiredService<StartupServiceController>();

			_webHost.Initialize<TStartup>(additionalControllerAssemblies, _fileLoggerWriter);

			// Returns null when start is false or the host reports that it failed to start. The
			// URL is returned only after a successful start.
			if (!start || !Start(CancellationToken.None))
			{
				return null;
			}

			return _webHost.Url;
		}
		finally
		{
			// These environment details are logged whether initialization succeeded or threw.
			ApplicationLog.WriteInfo($"Interactive: {Environment.UserInteractive}");
			ApplicationLog.WriteInfo($"Host environment type: {HostEnvironment.Type}");

			DateTime? minActivityDate = settingsSnapshot.MinActivityDate();
			if (minActivityDate != null)
			{
				ApplicationLog.WriteInfo(
				                         "Minimum activity date: {0}",
				                         minActivityDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
			}
		}
	}

	/// <summary>
	/// Starts the startup services, then the initialized host; false when the host fails to start.
	/// </summary>
	public bool Start(CancellationToken cancellationToken)
	{
		// Requires Initialize to have set both fields. Startup services are awaited before the
		// host starts, and a cancelled token makes Wait throw OperationCanceledException instead
		// of returning.
		_startupServiceController.StartAllServicesAsync(cancellationToken).Wait(cancellationToken);
		return _webHost.Start();
	}

	public void Shutdown()
	{
		ApplicationLog.WriteInfo(new ApplicationStopLogEntry());
	}

	/// <summary>
	/// CreateDirectory also creates any missing parent folders. The existence check only decides
	/// whether to print the message.
	/// </summary>
	private static void EnsureDirectoryExists(string path)
	{
		if (!Directory.Exists(path))
		{
			Console.WriteLine("Creating directory: {0}", path);
			Directory.CreateDirectory(path);
		}
	}

	private readonly GlobalAppSettings _appSettings;
	private readonly FileLoggerWriter _fileLoggerWriter;
	private readonly Func<TimeSpan> _getAppTime;
	private IServiceProvider _serviceProvider;
	private IWebHost _webHost;
	private StartupServiceController _startupServiceController;
}
