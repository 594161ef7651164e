using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.Teams;

public class TeamMembersChecker(TeamDatabase teamDatabase, IUserAccessor userAccessor)
{
    /// <summary>
    /// The other members of the teams in which the current user's membership lists the operation.
    /// </summary>
    public async Task<TeamMember[]> GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation operation, CancellationToken cancellationToken)
    {
        var userId = userAccessor.User.UserId;
        return (await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(a => a.Members.Any(m => m.UserId == userId && m.Operations.Contains(operation.ToString())))
            .SelectMany(a => a.Members)
            .Where(a => a.UserId != userId)
            .ToArray();
    }
}
