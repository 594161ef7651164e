/*
 * Keeps server user records in line with their sources: it looks users up by username or id,
 * refreshes Windows users from directory lookups, renames users whose display names or usernames
 * collide, and gets or creates users in batches. Dependencies arrive through the primary
 * constructor, except the license provider and server database, which are resolved from the
 * service provider when the service is built. The directory sync and the rename routine both do
 * nothing when multitenancy is enabled. Both also catch and log their own exceptions, so a failure
 * stops the work without reaching the caller. Renaming runs over one list loaded from the user
 * database, and each rename is saved as it happens.
 */
namespace Oblatix.ManicTime.Server.Users;

using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Preferences;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;


public partial class UserService(
    IUserDatabase userDatabase,
    ServerRoleDatabase serverRoleDatabase,
    TeamDatabase teamDatabase,
    LeaveService leaveService,
    LeaveTypeDatabase leaveTypeDatabase,
    IWindowsUserFinder windowsUserFinder,
    ITimelineService timelineService,
    PasswordHasher passwordHasher,
    ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
    GlobalAppSettings globalAppSettings,
    ILogger<UserService> logger,
    TokenGenerator tokenGenerator,
    IUserContextScopeFactory userContextScopeFactory,
    IMultitenancySettings multitenancySettings,
    NotificationService notificationService,

    IServiceProvider serviceProvider,
    TagCombinationListDatabase tagCombinationListDatabase,
    AnnualLeaveDatabase annualLeaveDatabase,

    AssignmentUpdaterFactory assignmentUpdaterFactory,

    System.TimeProvider timeProvider,
    ServerSettingsService serverSettings,
    MailingService mailingService) : IUserService
{
    private readonly IUserDatabase _userDatabase = userDatabase;
    private readonly ServerRoleDatabase _serverRoleDatabase = serverRoleDatabase;
    private readonly TeamDatabase _teamDatabase = teamDatabase;
    private readonly LeaveService _leaveService = leaveService;
    private readonly LeaveTypeDatabase _leaveTypeDatabase = leaveTypeDatabase;
    private readonly IWindowsUserFinder _windowsUserFinder = windowsUserFinder;
    private readonly ITimelineService _timelineService = timelineService;
    private readonly PasswordHasher _passwordHasher = passwordHasher;
    private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
    private readonly GlobalAppSettings _globalAppSettings = globalAppSettings;
    private readonly ILogger<UserService> _logger = logger;
    private readonly TokenGenerator _tokenGenerator = tokenGenerator;
    private readonly IUserContextScopeFactory _userContextScopeFactory = userContextScopeFactory;
    private readonly IMultitenancySettings _multitenancySettings = multitenancySettings;
    private readonly NotificationService _notificationService = notificationService;
    private readonly TagCombinationListDatabase _tagCombinationListDatabase = tagCombinationListDatabase;
    private readonly AnnualLeaveDatabase _annualLeaveDatabase = annualLeaveDatabase;
    private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory = assignmentUpdaterFactory;
    private readonly System.TimeProvider _timeProvider = timeProvider;
    /// <summary>
    /// Resolved from the service provider during construction; GetRequiredService throws if no
    /// LicenseStatusProvider is registered, so the service cannot be built without one.
    /// </summary>
    private readonly LicenseStatusProvider _licenseReader = serviceProvider.GetRequiredService<LicenseStatusProvider>();
    private readonly ServerSettingsService _serverSettings = serverSettings;
    private readonly MailingService _mailingService = mailingService;
    /// <summary>
    /// Resolved the same way as the license provider, once per service instance, and kept for the
    /// instance's lifetime.
    /// </summary>
    private ServerDatabase Database { get; } = serviceProvider.GetRequiredService<ServerDatabase>();
    private const string TimelineIdUserPreferenceCategory = "TimelineId";
    internal const string HasOperationServerUserOperationTypeName = "server_user_operation";
    /// <summary>
    /// Recomputed on each access as the Mails folder under the application's base directory.
    /// </summary>
    private static string MailMessagesPath => Path.Combine(AppContext.BaseDirectory, "Mails");
    /// <summary>
    /// One lock instance per service, so keyed locking only coordinates callers that share this
    /// UserService instance.
    /// </summary>
    private readonly AsyncLockWithKey _getOrCreateUserLock = new AsyncLockWithKey(true);

    /// <summary>
    /// Editing is reported as allowed without consulting roles, settings or the license.
    /// </summary>
    public bool CanEditUsers => true;

    /// <summary>
    /// The username is lowercased before the query against the ManicTime user type, so 'JDoe' and
    /// 'jdoe' find the same record; SingleOrDefault yields null when none match and throws when
    /// more than one comes back.
    /// </summary>
    private async Task<ServerUser> GetByUsernameAsync(string username, CancellationToken cancellationToken) =>
        (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", username.ToLowerInvariant()), cancellationToken)).SingleOrDefault();

    private Task UpdateUserDetailsAsync(ServerUser user, CancellationToken cancellationToken) => _userDatabase.SaveAsync(user, cancellationToken);

    /// <summary>
    /// With includeDeleted false, users marked as deleted are left out of the result.
    /// </summary>
    private Task<ServerUser[]> GetUsers(int[] userIds, bool includeDeleted, CancellationToken cancellationToken) =>
        _userDatabase.GetAsync(UserDatabaseQuery.All with { UserIds = userIds, IncludeMarkedAsDeleted = includeDeleted }, cancellationToken);

    /// <summary>
    /// The current user's own operations on every user: all of them when the user's roles allow viewing users.
    /// </summary>
    private async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(int currentUserId, CancellationToken cancellationToken) =>
        (await _serverRoleDatabase.GetOperationsAsync(currentUserId, cancellationToken)).Contains(Operation.ViewUsers)
            ? Enum.GetValues<ServerUserOperation>().ToHashSet()
            : new HashSet<ServerUserOperation>();

    /// <summary>
    /// Issues a fresh random reset secret that expires one day from now; the expiry is read from
    /// DateTime.UtcNow, not from the injected TimeProvider.
    /// </summary>
    private static void RandomizePasswordReset(ServerUser user)
    {
        user.PasswordResetSecret = Guid.NewGuid();
        user.ExpiresPasswordReset = DateTime.UtcNow.AddDays(1);
    }

    [SupportedOSPlatform("windows")]
    public async Task UpdateUserDetailsFromActiveDirectoryAsync(
        IEnumerable<ServerUser> users,
        CancellationToken cancellationToken)
    {
        // With multitenancy on, no directory lookups happen and every user is left unchanged.
        if (this._multitenancySettings.MultitenancyEnabled())
        {
            return;
        }

        // Any exception inside the sync, including one raised by the database update, is logged
        // and not rethrown, so the returned task still completes.
        try
        {
            DateTime startTimeSync = this._timeProvider.GetUtcNow().UtcDateTime;

            int count = 0;

            // Only Windows accounts that are not disabled are looked up; the filter is lazy and
            // runs as the loop enumerates the input.
            IEnumerable<ServerUser> windowsUsers = users.Where(user => user.IsWindowsUser() && user.DisabledAtUtc == null);

            foreach (ServerUser windowsUser in windowsUsers)
            {
                // Cancellation stops the loop between users; users already updated stay saved, and
                // the count so far is still logged.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                WindowsUserDetails? windowsUserDetails = this._windowsUserFinder.TryGetUser(windowsUser.Username);

                // A user the finder cannot resolve is skipped and not counted; for example, 5
                // Windows users with 3 found logs a count of 3.
                if (windowsUserDetails is not null)
                {
                    windowsUser.SetDetailsFromActiveDirectory(windowsUserDetails);
                    await _userDatabase.UpdateAsync(windowsUser, cancellationToken);
                    ++count;
                }
            }

            DateTime endTimeSync = this._timeProvider.GetUtcNow().UtcDateTime;
            this._logger.LogDebug("Updated {Count} users from AD in {Duration}.", count, endTimeSync - startTimeSync);
        }
        catch (Exception exception)
        {
            this._logger.LogError(exception, "Error while trying to update AD users");
        }
    }

    /// <summary>
    /// Up to three passes run in order: duplicate display names, then duplicate usernames, then
    /// duplicate web usernames. The username pass ends the method once it finds duplicates, so the
    /// web pass runs only when every username was already unique ignoring case.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
    {
        if (this._multitenancySettings.MultitenancyEnabled())
        {
            return;
        }

        DateTime startTime = this._timeProvider.GetUtcNow().UtcDateTime;
        try
        {
            // Users are ordered by caption A to Z, so within a set of duplicates the user earliest
            // in that order is the one that keeps its name.
            List<ServerUser> users = await this._userDatabase.GetAllAsync(includeSystemUsers: true, orderBy: OrderBy.CaptionsAZ, cancellationToken);

             // The user is removed and re-added, so after a rename it sits at the end of the list; each
             // rename is saved at once.
             async Task RenameUser(ServerUser user, string? newDisplayName, string? newUsername, DateTime startTimeSync)
             {
                newDisplayName ??= user.Name;
                newUsername ??= user.UsernameShouldNeverBeUsedInReports;
                users.Remove(user);
                user.Rename(newDisplayName: newDisplayName, newUsername: newUsername);
                users.Add(user);
                await _userDatabase.UpdateAsync(user, cancellationToken);
                this._logger.LogDebug("User '{user}' was renamed to '{new_name}' as '{new_username}'", user, newDisplayName, newUsername); 
            }
             
            // Displayed users (not disabled nor system users)
            List<ServerUser> displayedUsers = users
                .Where(x => !x.IgnoreOnWeb)
                .ToList();

            // Names are made distinct ignoring case; a count below displayedUsers.Count means at
            // least two displayed users share a name.
            List<string> displayedUsersNames = [.. displayedUsers
                .Select(x => x.Name)
                .Distinct(StringComparer.InvariantCultureIgnoreCase)];

            if (displayedUsersNames.Count != displayedUsers.Count)
            {
                // The first displayed user of each name keeps it; the later ones are renamed.
                var duplicateDisplayedUsers = displayedUsers.Where((x, i) => displayedUsers.FindIndex(y => y.Name.Equals(x.Name, StringComparison.InvariantCultureIgnoreCase)) < i);

                // The lookup key is the exact Name, so duplicates such as 'Ann' and 'ann' land in
                // separate groups here even though they were detected ignoring case.
                ILookup<string, ServerUser> groupedUsers = duplicateDisplayedUsers
                    .ToLookup(x => x.Name);

                foreach (var group in groupedUsers)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        this._logger.LogDebug("Cancellation of displayed users renaming was requested");
                        break;
                    }

                    foreach (ServerUser user in group.ToList())
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            this._logger.LogDebug("Cancellation of displayed users renaming was requested");
                            break;
                        }

                        // This is an ordinal, case-sensitive comparison, so the branch runs only
                        // when the display name exactly equals the username.
                        if (user.Name == user.Username)
                        {
                            // Unfortunately, with the current logic the 1st user gets name + DisplayedUsers.Count + 1 or this would kind of be pointless
                            var mirrornameUsersWithDifferentUsername = displayedUsers
                                .Count(x => x.Username != user.Username && x.Name.Equals(user.Username, StringComparison.OrdinalIgnoreCase)) + 1;
                            // Example: 6 displayed users with 4 distinct names, plus one other
                            // user whose name equals this username, gives (6 − 4) + 2 = 4, so
                            // 'jdoe' becomes 'jdoe_4'. The count is taken when this line runs.
                            await RenameUser(user, $"{user.Name}_{(displayedUsers.Count - displayedUsersNames.Count) + mirrornameUsersWithDifferentUsername}", user.Username, startTime);
                        }
                        else
                        {
                            // Both counts are fixed before the loop, so the suffix is the same for
                            // each user renamed here; 5 displayed users with 3 distinct names
                            // gives 5 − 3 + 1 = 3, for example 'Ann_3'.
                            await RenameUser(user, $"{user.Name}_{displayedUsers.Count - displayedUsersNames.Count + 1}", user.Username, startTime);
                        }
                    }
                }
            }

            // Usernames (except disabled or system users)
            List<ServerUser> usersWithSameUsernames = users
                .Where(x => !x.IgnoreOnWeb)
                .ToList();

            List<string> usernamesList = [.. usersWithSameUsernames
                .Select(x => x.Username)
                .Distinct(StringComparer.InvariantCultureIgnoreCase)];

            if (usernamesList.Count != usersWithSameUsernames.Count)
            {
                // This is a copy of the distinct usernames taken before any rename, and it is used
                // later to test whether a generated username is already taken.
                var nonDuplicatedUsernamesList = usernamesList.ToList();
                bool duplicateUsernameFound = false;
                // The loop runs over distinct usernames rather than users, so each
                // case-insensitive username group is handled once.
                foreach (string? username in usernamesList)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        this._logger.LogDebug("Cancellation of displayed usernames renaming was requested");
                        break;
                    }

                    var usersWithTheSameUsername = usersWithSameUsernames
                        .Where(x => string.Equals(x.Username, username, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    if (usersWithTheSameUsername.Count > 1)
                    {
                        duplicateUsernameFound = true;
                        // In a group of two or more, the user whose Name equals Username keeps its
                        // username and everyone else is renamed. When no such user exists, the
                        // first user of the group keeps it.
                        usersWithTheSameUsername.Remove(usersWithTheSameUsername.FirstOrDefault(x => x.Name == x.Username) ?? usersWithTheSameUsername[0]);
                    }
                    else
                    {
                        // A username no other user shares is kept.
                        continue;
                    }

                    foreach (ServerUser user in usersWithTheSameUsername)
                    {
                        // Example: 12 compared users with 10 distinct usernames gives "jdoe_3".
                        // The total counts the same users as the distinct list, not system or ignored ones.
                        string newUsername = newUsernameForUsersWithLatinAlphabetUsernames(user, $"{user.UsernameShouldNeverBeUsedInReports}_{usersWithSameUsernames.Count - nonDuplicatedUsernamesList.Count + 1}");
                        // A null display name keeps the user's current Name, so only the username
                        // changes.
                        await RenameUser(user, null, newUsername, startTime);
                    }
                }

                bool usernameChanged()
                {
                    return !duplicateUsernameFound;
                }

                string newUsernameForUsersWithLatinAlphabetUsernames(ServerUser windowsUser, string newUsername)
                {
                    if (windowsUser.DisplayName != newUsername)
                    {
                        if (usernameChanged() && this._windowsUserFinder.TryGetLatinAlphabetUser(newUsername) is { } foundWindowsUserDetails)
                        {
                            windowsUser.SetDetailsFromActiveDirectory(foundWindowsUserDetails);
                            this._logger.LogDebug("Username '{windows_username}' was found and changed to latin alphabet username '{latin_windows_user}'", windowsUser.Username, foundWindowsUserDetails.Username);
                        }
                        else
                        {
                            // When the candidate matches a username that existed before renaming
                            // (ignoring case), '_2' is appended; for example, an existing 'jdoe_3'
                            // turns the candidate into 'jdoe_3_2'.
                            string? forAdding = nonDuplicatedUsernamesList.Contains(newUsername, StringComparer.OrdinalIgnoreCase) ? "_2" : null;
                            this._logger.LogDebug("Username '{windows_username}' was changed to '{new_windows_user}{for_adding}'", windowsUser.UsernameShouldNeverBeUsedInReports, newUsername, forAdding);

                            return $"{newUsername}{forAdding}";
                        }
                    }

                    // This is reached when the display name already equals the candidate, and the
                    // candidate is then used unchanged.
                    return newUsername;
                }

                // Ends the method here, so the web-username pass below is skipped whenever
                // duplicate usernames were found above.
                return;
            }

            // Only enabled, non-ignored users are grouped. The default case-sensitive comparer is
            // used on UsernameOnWeb, and each lookup entry holds a single group of two or more
            // users.
            ILookup<string, IEnumerable<ServerUser>> duplicateUsernamesGroups = users
                .Where(u => u.Status == Status.Enabled && !u.IgnoreOnWeb)
                .GroupBy(u => u.UsernameOnWeb)
                .Where(group => group.Count() > 1)
                .ToLookup(g => g.Key, g => g.AsEnumerable());

            foreach (IGrouping<string, IEnumerable<ServerUser>> group in duplicateUsernamesGroups)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    this._logger.LogDebug("Cancellation of usernames on web renaming was requested");
                    break;
                }

                int groupNameItemIndex = 0;
                // SelectMany flattens the single group stored under the key, so users are visited
                // in the caption order of the original list.
                foreach (ServerUser user in group.SelectMany(item => item))
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        this._logger.LogDebug("Canceling users on web renaming, currently at group index: {group}", groupNameItemIndex);
                        break;
                    }

                    // The first user is renamed to its own Username, and each later one gets the
                    // shared web name plus its position; three users on 'jdoe' end up as their own
                    // usernames for the first, then 'jdoe - 1' and 'jdoe - 2'.
                    string usernameOnWeb = groupNameItemIndex > 0
                        ? $"{user.UsernameOnWeb} - {groupNameItemIndex}"
                        : user.Username;

                    await RenameUser(user, null, usernameOnWeb, startTime);
                    groupNameItemIndex++;
                }
            }
        }
        catch (Exception exception)
        {
            // An error in any pass is logged and swallowed, and renames saved before the failure
            // remain.
            this._logger.LogError(exception, "Error while trying to rename duplicated usernames");
        }
    }

    /// <summary>
    /// GetOrCreateUserAsync runs for every source at once, and the users come back in source order.
    /// userSources is enumerated twice, once to size the array and once to start the tasks, so it
    /// must yield the same sequence both times for the indexes to line up.
    /// </summary>
    public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
    {
        ServerUser[] users = new ServerUser[userSources.Count()];
        IEnumerable<Task> tasks = userSources.Select(async (userSource, i) =>
        {
            GetOrCreateUserResult result = await this.GetOrCreateUserAsync(userSource, cancellationToken);
            // Each task writes only its own index, so concurrent tasks never write the same slot.
            users[i] = result.User;
        });

        // Task.WhenAll enumerates the lazy Select, which starts the tasks; if any task fails, its
        // exception propagates and no array is returned.
        await Task.WhenAll(tasks);
        return users;
    }

}
