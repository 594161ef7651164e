/*
 * At server startup, schedules a first primary-team update ten seconds out and then starts
 * reacting to saved teams. Shutdown undoes both.
 */
using Oblatix.ManicTime.Shared.StartupServices;

using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public class PrimaryTeamsStartupService : IStartupService
{
	private readonly PrimaryTeamUpdaterScheduler _primaryTeamUpdaterScheduler;
	private readonly PrimaryTeamSavedObserver _primaryTeamSavedObserver;

	public PrimaryTeamsStartupService(
		PrimaryTeamUpdaterScheduler primaryTeamUpdaterScheduler,
		PrimaryTeamSavedObserver primaryTeamSavedObserver)
	{
		_primaryTeamUpdaterScheduler = primaryTeamUpdaterScheduler;
		_primaryTeamSavedObserver = primaryTeamSavedObserver;
	}

	public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
	{
		// Start reports Started at once; the update itself runs later through the scheduler.
		_primaryTeamUpdaterScheduler.Schedule(TimeSpan.FromSeconds(10));
		_primaryTeamSavedObserver.Start();

		return Task.FromResult(StartupServiceStartResult.Started);
	}

	public async Task StopAsync(CancellationToken cancellationToken)
	{
		// The observer stops first, so no saved team can schedule new work while the scheduler is
		// being stopped.
		_primaryTeamSavedObserver.Stop();

		await _primaryTeamUpdaterScheduler.StopAsync();
	}
}
