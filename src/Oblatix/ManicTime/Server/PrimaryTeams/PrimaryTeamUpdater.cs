using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public class PrimaryTeamUpdater
{
	private readonly TeamDatabase _teamDatabase;
	private readonly IUserDatabase _userDatabase;

	public PrimaryTeamUpdater(TeamDatabase teamDatabase, IUserDatabase userDatabase)
	{
		_teamDatabase = teamDatabase;
		_userDatabase = userDatabase;
	}

	/// <summary>
	/// A user keeps a primary team that may still be one; otherwise it becomes the first team that may be,
	/// or none.
	/// </summary>
	public async Task UpdateAsync(CancellationToken cancellationToken)
	{
		var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
		foreach (var user in await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
		{
			var candidates = teams.Where(a => a.CanBePrimaryTeamForUser(user.UserId)).ToArray();
			var primaryTeamId = candidates.Any(a => a.Id == user.PrimaryTeamId) ? user.PrimaryTeamId : candidates.FirstOrDefault()?.Id;
			if (primaryTeamId != user.PrimaryTeamId)
			{
				await _userDatabase.SaveAsync(user.SetPrimaryTeamId(primaryTeamId), cancellationToken).ConfigureAwait(false);
			}
		}
	}
}
