/*
 * Decides which users the current user may see, optionally narrowed to a list of IDs. With
 * multitenancy on, only the current user is visible. Otherwise the candidates are loaded from the
 * user database and returned in full when the token grants ViewUsers, or filtered to the current
 * user plus the team members the team checker reports for ViewUsers.
 */
using System.Linq;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users.Filtering;

public class VisibleUsersChecker
{
    private readonly IUserAccessor _userAccessor;
    private readonly IUserDatabase _userDatabase;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly TeamMembersChecker _teamMembersChecker;

    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public VisibleUsersChecker(IAuthorizationTokenAccessor authorizationTokenAccessor,
        IUserAccessor userAccessor,
        IUserDatabase userDatabase,
        IMultitenancySettings multitenancySettings,
        TeamMembersChecker teamMembersChecker)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _userAccessor = userAccessor;
        _userDatabase = userDatabase;
        _multitenancySettings = multitenancySettings;
        _teamMembersChecker = teamMembersChecker;
    }

    /// <summary>
    /// Passing null means no ID filter, so every user in the database is a candidate.
    /// </summary>
    public async Task<ServerUser[]> GetAllUsersVisibleToCurrentUserAsync(CancellationToken cancellationToken = default)
    {
        return await GetUsersVisibleToCurrentUserAsync(null, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser[]> GetUsersVisibleToCurrentUserAsync(int[]? userIdsToCheck,
        CancellationToken cancellationToken = default)
    {
        // An empty list returns an empty result without any lookup; a null list does not match
        // here because null?.Length == 0 evaluates to false.
        if (userIdsToCheck?.Length == 0) return [];

        // Multitenancy
        if (_multitenancySettings.Enabled)
        {
            // Only return the current user as every other user should have his own tenant,
            // and therefore be inaccessible.
            return userIdsToCheck == null || userIdsToCheck.Contains(_userAccessor.User.UserId)
                ? [_userAccessor.User]
                : [];
        }

        // Optimization for single user query (e.g. Timeline of another user)
        if (userIdsToCheck?.Length == 1 && userIdsToCheck[0] == _userAccessor.User.UserId)
        {
            // The current user is always visible, so the database and permission checks are
            // skipped; e.g. [5] with current user 5 returns that user object.
            return [_userAccessor.User];
        }

        // Return all users if current user is allowed to see other users
        var users = userIdsToCheck == null
            ? await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)
            : await _userDatabase.GetUsersAsync(cancellationToken, userIdsToCheck).ConfigureAwait(false);

        // The list is loaded before this check because both branches return from it.
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ViewUsers))
        {
            return users;
        }

        // Otherwise return only the users of other team members
        var otherTeamMembers = await _teamMembersChecker
            .GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation.ViewUsers, cancellationToken)
            .ConfigureAwait(false);
        // The current user's ID is added so they stay visible even when absent from the team list;
        // e.g. team members 3 and 7 with current user 5 keep only loaded users 3, 5 and 7.
        var returnUserIds = otherTeamMembers.Select(a => a.UserId)
            .Append(_userAccessor.User.UserId)
            .ToHashSet();
        // The database order is kept, and requested IDs that were not loaded simply do not appear.
        return users.Where(a => returnUserIds.Contains(a.UserId)).ToArray();
    }
}
