/*
 * Runs the controller as a Windows service. OnStart hands startup to a background task so the
 * service manager's start call returns at once. OnStop cancels that startup before stopping the
 * host. Errors on either path are logged, and failures of the logging itself are swallowed.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Host.WindowsService;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.SystemInformation;
using Microsoft.Extensions.DependencyInjection;

namespace Server.Shell;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public class WebHostService : ServiceBase
{
	public WebHostService(WebHostController webHostController)
	{
		_webHostController = webHostController;
		ServiceName = WindowsServiceHelper.ServiceName;
	}

	protected override void OnStart(string[] args)
	{
		// The task is not awaited, so Start's result and any exception stay inside it, where
		// exceptions are logged.
		Task.Run(() =>
		         {
			         try
			         {
				         _webHostController.Start(_cancellationTokenSource.Token);
			         }
			         catch (Exception e)
			         {
				         LogError(e);
			         }
		         });
	}

	protected override void OnStop()
	{
		try
		{
			// Cancelling first interrupts a startup that is still waiting on startup services,
			// before Stop tears everything down.
			_cancellationTokenSource.Cancel();
			_webHostController.Stop("Windows service stop command received");
		}
		catch (Exception e)
		{
			LogError(e);
		}
	}

	private void LogError(Exception e)
	{
		try
		{
			ApplicationLog.WriteError(e);
		}
		catch (Exception)
		{
		}
	}

	private readonly WebHostController _webHostController;
	private readonly CancellationTokenSource _cancellationTokenSource = new();
}
