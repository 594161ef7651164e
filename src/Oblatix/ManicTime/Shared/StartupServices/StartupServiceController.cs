using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.StartupServices;

/// <summary>
/// Starts every registered startup service in order and stops the started ones in reverse order.
/// </summary>
public class StartupServiceController(IEnumerable<IStartupService> startupServices)
{
	private readonly List<IStartupService> _started = [];

	public async Task StartAllServicesAsync(CancellationToken cancellationToken)
	{
		foreach (var startupService in startupServices)
		{
			if (await startupService.StartAsync(cancellationToken).ConfigureAwait(false) == StartupServiceStartResult.Started)
			{
				_started.Add(startupService);
			}
		}
	}

	/// <summary>
	/// Each service gets at most the timeout to stop; a failing or late one is logged and the rest still stop.
	/// </summary>
	public async Task StopAllServicesAsync(TimeSpan timeout, CancellationToken cancellationToken)
	{
		for (var i = _started.Count - 1; i >= 0; i--)
		{
			try
			{
				using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
				timeoutSource.CancelAfter(timeout);
				await _started[i].StopAsync(timeoutSource.Token).WaitAsync(timeoutSource.Token).ConfigureAwait(false);
			}
			catch (Exception e)
			{
				ApplicationLog.WriteError(e);
			}
		}

		_started.Clear();
	}
}
