/*
 * Each Schedule cancels the token of the earlier run and starts a new task. That task waits the
 * delay, then waits for the previous task to end, then runs the update, so updates never run at
 * once. StopAsync cancels and returns the last task so the caller can await it.
 */
namespace Oblatix.ManicTime.Server.PrimaryTeams;

/// <summary>
/// Runs the updater once after a delay; a new schedule replaces one still waiting.
/// </summary>
public class PrimaryTeamUpdaterScheduler
{
	private readonly PrimaryTeamUpdater _primaryTeamUpdater;
	private readonly ILogger<PrimaryTeamUpdaterScheduler> _logger;
	private readonly object _syncRoot = new();
	private CancellationTokenSource _pending = new();
	private Task _running = Task.CompletedTask;

	public PrimaryTeamUpdaterScheduler(PrimaryTeamUpdater primaryTeamUpdater, ILogger<PrimaryTeamUpdaterScheduler> logger)
	{
		_primaryTeamUpdater = primaryTeamUpdater;
		_logger = logger;
	}

	public void Schedule(TimeSpan delay)
	{
		lock (_syncRoot)
		{
			// The same token reaches UpdateAsync, so cancelling also stops an update already
			// running.
			_pending.Cancel();
			_pending = new CancellationTokenSource();
			var token = _pending.Token;
			var previous = _running;
			_running = Task.Run(async () =>
			{
				// Cancellation during the delay or the update lands in the empty catch, so a
				// replaced run ends quietly.
				try
				{
					await Task.Delay(delay, token).ConfigureAwait(false);
					await previous.ConfigureAwait(false);
					await _primaryTeamUpdater.UpdateAsync(token).ConfigureAwait(false);
				}
				catch (OperationCanceledException)
				{
				}
				catch (Exception e)
				{
					// Other errors are logged and not rethrown, so a later run that awaits this
					// task still proceeds.
					_logger.LogError(e, "Primary team update failed");
				}
			});
		}
	}

	public Task StopAsync()
	{
		lock (_syncRoot)
		{
			_pending.Cancel();
			return _running;
		}
	}
}
