/*
 * Groups items by their user's primary team, dropping items whose team cannot be resolved.
 */
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public static class PrimaryTeamAggregationExtensions
{
	public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(this IEnumerable<T> source, Func<T, ServerUser> getUser, IReadOnlyDictionary<int, Team> teamById)
	{
		return source.GroupByPrimaryTeam(a =>
		{
			var user = getUser(a);

			// A null user, a user with no PrimaryTeamId, or an id missing from teamById all give
			// null. The overload below then drops the item.
			return user is { PrimaryTeamId: not null } ? teamById.GetValueOrDefault(user.PrimaryTeamId.Value) : null;
		});
	}

	public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(this IEnumerable<T> source, Func<T, Team> getPrimaryTeam)
	{
		// Grouping uses Team's own equality and runs only when the result is enumerated.
		return source
			.Select(a => new { Item = a, Team = getPrimaryTeam(a) })
			.Where(a => a.Team != null)
			.GroupBy(a => a.Team, a => a.Item);
	}
}
