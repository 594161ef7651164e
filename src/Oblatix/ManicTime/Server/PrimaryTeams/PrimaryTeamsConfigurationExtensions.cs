/*
 * Registers the observer, the updater and the scheduler as singletons. The startup service and the
 * observer therefore share one scheduler.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public static class PrimaryTeamsConfigurationExtensions
{
	public static ContainerBuilder RegisterPrimaryTeams(this ContainerBuilder builder)
	{
		builder.RegisterType<PrimaryTeamSavedObserver>().SingleInstance();
		builder.RegisterType<PrimaryTeamUpdater>().SingleInstance();
		builder.RegisterType<PrimaryTeamUpdaterScheduler>().SingleInstance();

		return builder;
	}
}
