/*
 * While subscribed, each saved team asks the scheduler for a primary-team update one second later.
 * Start and Stop add and remove that subscription.
 */
using System.Reactive.Linq;

using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public class PrimaryTeamSavedObserver
{
	private readonly IObservable<TeamSaved> _teamSavedObservable;
	private readonly PrimaryTeamUpdaterScheduler _primaryTeamUpdaterScheduler;

	private IDisposable _subscription;

	public PrimaryTeamSavedObserver(IObservable<TeamSaved> teamSavedObservable, PrimaryTeamUpdaterScheduler primaryTeamUpdaterScheduler)
	{
		_teamSavedObservable = teamSavedObservable;
		_primaryTeamUpdaterScheduler = primaryTeamUpdaterScheduler;
	}

	public void Start()
	{
		// Repeated Start calls keep one subscription, so each save schedules one update rather
		// than several.
		if (_subscription != null)
		{
			return;
		}

		// ObserveOn moves the handler off the publishing thread onto the task pool.
		_subscription = _teamSavedObservable
			.ObserveOn(Schedulers.TaskPool)
			.Subscribe(
				_ =>
				{
					_primaryTeamUpdaterScheduler.Schedule(TimeSpan.FromSeconds(1));
				});
	}

	public void Stop()
	{
		_subscription?.Dispose();
		// Clearing the field lets a later Start subscribe again.
		_subscription = null;
	}
}
