/*
 * Reads and saves teams in the server database. Reading runs two queries, one for all teams and
 * one for all memberships, and joins them in memory by team id. Saving writes the team row,
 * replaces its memberships, then publishes a TeamSaved event carrying the stored row with the
 * given members.
 */
using System.Reactive.Subjects;
using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Shared.Teams;

/// <summary>
/// Teams and their members; every save is published as TeamSaved.
/// </summary>
public class TeamDatabase(ServerDatabase database, ISubject<TeamSaved> teamSaved)
{
    public async Task<Team[]> GetAllAsync(CancellationToken cancellationToken)
    {
        var teams = await database.GetListAsync<Team>($"SELECT * FROM teams ORDER BY id", null, cancellationToken).ConfigureAwait(false);
        var members = await database.GetListAsync<TeamMember>($"SELECT * FROM teams_users", null, cancellationToken).ConfigureAwait(false);
        foreach (var team in teams)
        {
            // A team with no rows in teams_users gets an empty array.
            team.Members = members.Where(a => a.TeamId == team.Id).ToArray();
        }

        return teams.ToArray();
    }

    public async Task<Team> SaveAsync(Team team, CancellationToken cancellationToken)
    {
        // Id 0 means a new team, so it is inserted; any other id updates that row, and Single
        // throws when no row has that id.
        var saved = (await database.GetListAsync<Team>(team.Id == 0
            ? (FormattableString)$"INSERT INTO teams (name) VALUES (:name) RETURNING *"
            : $"UPDATE teams SET name = :name WHERE id = :id RETURNING *", new { team.Id, team.Name }, cancellationToken).ConfigureAwait(false)).Single();
        // Memberships are replaced whole: the team's old rows are deleted, then each given member
        // is inserted again.
        await database.ExecuteAsync($"DELETE FROM teams_users WHERE team_id = :id", new { saved.Id }, cancellationToken).ConfigureAwait(false);
        foreach (var member in team.Members)
        {
            await database.ExecuteAsync(
                $"INSERT INTO teams_users (team_id, user_id, environment_id, operations) VALUES (:team_id, :user_id, :environment_id, :operations)",
                new { team_id = saved.Id, user_id = member.UserId, environment_id = member.EnvironmentId, operations = member.Operations },
                cancellationToken).ConfigureAwait(false);
        }

        // The returned team keeps the caller's members, whose TeamId is not rewritten to the saved
        // id.
        saved.Members = team.Members;
        teamSaved.OnNext(new TeamSaved(saved));
        return saved;
    }
}
