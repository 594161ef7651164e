/*
 * Tests the ServerUserOperation sets UserService gives one user over others. It covers shared team
 * membership with member operations, groups and watch groups linked to a team, and Windows
 * accounts sharing one name. It also covers the builders for self and archived users, duplicate
 * username renaming, directory refresh and the users visible to the current user. Users are saved
 * straight through IUserDatabase, and groups are linked with raw SQL on the ServerDatabase.
 */
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Tests;

public class UserOperationsTests
{
    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// Every operation, in enum order. Results are put through Order before being compared with it.
    /// </summary>
    private static readonly ServerUserOperation[] All = Enum.GetValues<ServerUserOperation>();

    [Fact]
    public async Task SharedTeamsGroupsAndWatchGroupsAddOperations()
    {
        using var installation = new TestInstallation();
        var service = installation.Get<UserService>();
        var current = await installation.CreateUserAsync("me@example.com", "pw");
        var native = await installation.CreateUserAsync("ann@example.com", "pw");
        var windows = new List<ServerUser>();
        for (var i = 0; i < 6; i++)
        {
            // Six Windows accounts: x0 to x3, then x4 twice, because i is capped at 4.
            windows.Add(await installation.Get<IUserDatabase>().SaveAsync(ServerUser.CreateNew("Windows", $"S-{i}", $@"DOMAIN\x{Math.Min(i, 4)}", $"X {i}"), None));
        }

        await installation.Get<TeamDatabase>().SaveAsync(new Team
        {
            Members = [Member(current.UserId), Member(windows[0].UserId, "Edit"), Member(native.UserId, "Edit"), Member(windows[4].UserId), Member(windows[5].UserId)],
        }, None);
        var database = installation.Get<ServerDatabase>();
        // Group 1 holds windows[1] and group 2 holds windows[2]. Team 1 gets group 1 with the Lock
        // operation and group 2 as a watch group.
        await database.ExecuteAsync($"INSERT INTO groups_users (group_id, user_id) VALUES (1, :first), (2, :second)",
            new { first = windows[1].UserId, second = windows[2].UserId }, None);
        await database.ExecuteAsync($"INSERT INTO teams_groups (team_id, group_id, operations) VALUES (1, 1, '{{Lock}}')", None);
        await database.ExecuteAsync($"INSERT INTO teams_watch_groups (team_id, group_id) VALUES (1, 2)", None);

        // The batch call returns one operation set per user id, for the native user and all six
        // Windows accounts.
        var operations = await service.GetAllowedOperationsAsync([.. windows, native], current.UserId, None);
        // The single-user overload is reached through the IUserService interface.
        var one = await ((IUserService)service).GetAllowedOperationsAsync(windows[0], current.UserId);

        // The two accounts sharing DOMAIN\x4 keep the base set, though both are in the team.
        Assert.Equal(new ServerUserOperation[][] { All, All, All, [], [], [], All }, windows.Append(native).Select(a => operations[a.UserId].Order().ToArray()));
        Assert.Equal(All, one.Order());
        Assert.True(await service.CheckAllowedOperationsAsync(native, current.UserId, ServerUserOperation.Edit));
        Assert.False(await service.CheckAllowedOperationsAsync(native, current.UserId, ServerUserOperation.Delete));
        Assert.True(await service.CheckAllowedOperationsAsync(windows[1], current.UserId, ServerUserOperation.Lock));
        Assert.True(await service.CheckAllowedOperationsAsync(windows[2], current.UserId, ServerUserOperation.Delete));
        // A null target user is never allowed.
        Assert.False(await service.CheckAllowedOperationsAsync(null, current.UserId, ServerUserOperation.View));
        // With the roles swapped, the native user has no view right over the current user.
        Assert.False(await service.CheckAllowedOperationsAsync(current, native.UserId, ServerUserOperation.View));
    }

    [Fact]
    public async Task TwoWindowsAccountsWithOneNameAllowEachOtherEverything()
    {
        using var installation = new TestInstallation();
        var service = installation.Get<UserService>();
        var first = await installation.Get<IUserDatabase>().SaveAsync(ServerUser.CreateNew("Windows", "S-1", @"DOMAIN\x", "X"), None);
        var other = await installation.Get<IUserDatabase>().SaveAsync(ServerUser.CreateNew("Windows", "S-2", @"DOMAIN\y", "Y"), None);

        // Two different names: no edit right.
        Assert.False(await service.CheckAllowedOperationsAsync(first, other.UserId, ServerUserOperation.Edit));
        await installation.Get<IUserDatabase>().SaveAsync(ServerUser.CreateNew("Windows", "S-3", @"DOMAIN\x", "X again"), None);
        // Once a second account named DOMAIN\x exists, the same check passes.
        Assert.True(await service.CheckAllowedOperationsAsync(first, other.UserId, ServerUserOperation.Edit));
    }

    [Fact]
    public async Task BuildersFollowSignInSelfAndLicence()
    {
        using var installation = new TestInstallation();
        var service = installation.Get<UserService>();
        var current = await installation.CreateUserAsync("me@example.com", "pw");
        var other = await installation.CreateUserAsync("ann@example.com", "pw");
        var archived = await installation.Get<IUserDatabase>().SaveAsync(other.Archive(), None);

        // The current user gets View, Edit and ChangePassword on itself, and the archived user
        // gets View and Delete.
        var operations = await service.GetOrCreateAllowedOperationsPerUserIdAsync([current, archived], current.UserId, None);

        Assert.Equal([ServerUserOperation.View, ServerUserOperation.Edit, ServerUserOperation.ChangePassword], operations[current.UserId].Order());
        Assert.Equal([ServerUserOperation.View, ServerUserOperation.Delete], operations[archived.UserId].Order());
        Assert.True(await service.CanUserPerformOperationAsync(current.UserId, archived, ServerUserOperation.Delete, None));
        // A user cannot lock itself.
        Assert.False(await service.CanUserPerformOperationAsync(current.UserId, current, ServerUserOperation.Lock, None));
    }

    [Fact]
    public async Task DuplicateUsernamesAreRenamedAndSaved()
    {
        using var installation = new TestInstallation();
        var service = installation.Get<UserService>();
        var database = installation.Get<IUserDatabase>();
        var kept = await database.SaveAsync(ServerUser.CreateNew("Windows", "S-1", @"DOMAIN\ann", @"DOMAIN\ann"), None);
        var renamed = await database.SaveAsync(ServerUser.CreateNew("Windows", "S-2", @"DOMAIN\ANN", "Ann Other"), None);
        // With no user whose name is its username, the first of the group keeps it; a disabled user isn't counted.
        var bobs = new[] { await database.SaveAsync(ServerUser.CreateNew("Windows", "S-4", @"DOMAIN\bob", "Bob One"), None),
            await database.SaveAsync(ServerUser.CreateNew("Windows", "S-5", @"DOMAIN\BOB", "Bob Two"), None) };
        // The deactivated carol must not be counted in the duplicate check.
        await database.SaveAsync(ServerUser.CreateNew("Windows", "S-6", @"DOMAIN\carol", "Carol").Deactivate(), None);
        // Two users with one display name and usernames of their own: one name is renamed, no username is.
        var daves = new[] { await database.SaveAsync(ServerUser.CreateNew("Windows", "S-7", @"DOMAIN\dave", "Dave"), None),
            await database.SaveAsync(ServerUser.CreateNew("Windows", "S-8", @"DOMAIN\dave2", "Dave"), None) };

        // Of the two daves' identical display names one becomes Dave_2. Neither of their usernames
        // changes.
        await service.RenameDuplicateUsernamesAsync(None);
        // The stored order of display names is not fixed, so the names are sorted before
        // comparing.
        var storedDaves = await database.GetUsersAsync(None, daves[0].UserId, daves[1].UserId);
        Assert.Equal([@"DOMAIN\dave", @"DOMAIN\dave2"], storedDaves.Select(a => a.Username));
        Assert.Equal(["Dave", "Dave_2"], storedDaves.Select(a => a.Name).Order());
        Assert.Equal([@"DOMAIN\bob", @"DOMAIN\BOB_3"], (await database.GetUsersAsync(None, bobs[0].UserId, bobs[1].UserId)).Select(a => a.Username));
        // This read is taken before the third ann is saved and is only compared after the second
        // run, to show the first run's result.
        var afterFirst = await database.GetUsersAsync(None, kept.UserId, renamed.UserId);
        var third = await database.SaveAsync(ServerUser.CreateNew("Windows", "S-3", @"domain\Ann", "Ann Third"), None);
        // The second run keeps the names set by the first and renames the newcomer with an _old
        // suffix.
        await service.RenameDuplicateUsernames(None);

        Assert.Equal([@"DOMAIN\ann", @"DOMAIN\ANN_3"], afterFirst.Select(a => a.Username));
        Assert.Equal([@"DOMAIN\ann", @"DOMAIN\ANN_3", @"domain\Ann_old"], (await database.GetUsersAsync(None, kept.UserId, renamed.UserId, third.UserId)).Select(a => a.Username));
    }

    [Fact]
    public async Task DirectoryRefreshEndsWithoutChangeHere()
    {
        // With Windows authentication, the refresh and the name update leave the stored username,
        // display name and email as they were.
        using var installation = new TestInstallation(settings => settings["authenticationType"] = "Windows");
        var service = installation.Get<UserService>();
        var user = await installation.Get<IUserDatabase>().SaveAsync(ServerUser.CreateNew("Windows", "S-1", @"DOMAIN\ann", "Ann"), None);

        await service.UpdateUserDetailsFromActiveDirectoryAsync([user], None);
        await service.UpdateUserNamesAsync([user], None);

        var stored = (await installation.Get<IUserDatabase>().GetUsersAsync(None, user.UserId)).Single();
        Assert.Equal((user.Username, user.DisplayName, user.Email), (stored.Username, stored.DisplayName, stored.Email));
    }

    [Fact]
    public async Task VisibleUsersFollowTenancyRightsAndTeams()
    {
        using var installation = new TestInstallation();
        var me = await installation.CreateUserAsync("me@example.com", "pw");
        var member = await installation.CreateUserAsync("ann@example.com", "pw");
        var stranger = await installation.CreateUserAsync("bob@example.com", "pw");
        // Only me holds ViewUsers as a team member operation; member holds none.
        await installation.Get<TeamDatabase>().SaveAsync(new Team { Members = [Member(me.UserId, "ViewUsers"), Member(member.UserId)] }, None);

        // With no token operation, me sees itself and its team mate.
        Assert.Equal([me.UserId, member.UserId], await VisibleAsync(installation, me));
        // ViewUsers in the token makes every user visible.
        Assert.Equal([me.UserId, member.UserId, stranger.UserId], await VisibleAsync(installation, me, Operation.ViewUsers));
        Assert.Equal([me.UserId], await VisibleAsync(installation, me, Operation.ViewUsers, [me.UserId]));
        // An empty id list gives no users, while null means no filter.
        Assert.Empty(await VisibleAsync(installation, me, Operation.ViewUsers, []));
        // With multitenancy enabled, ViewUsers no longer shows other users.
        installation.AppSettings.GetUpdaterAsync().Result.Apply(a => a.Set("multitenancy.enabled", true));
        Assert.Equal([me.UserId], await VisibleAsync(installation, me, Operation.ViewUsers));
    }

    private static TeamMember Member(int userId, params string[] operations) => new() { UserId = userId, Operations = operations };

    /// <summary>
    /// A null operation gives the token an empty operation set. The scope stays open until the
    /// query has run.
    /// </summary>
    private static async Task<int[]> VisibleAsync(TestInstallation installation, ServerUser user, Operation? operation = null, int[]? userIds = null)
    {
        using var _ = installation.Get<IUserContextScopeFactory>().Create(
            new UserContext(user, new AuthorizationToken(operation == null ? new HashSet<Operation>() : [operation.Value]), SettingsScopes.User(user.UserId)));
        return (await installation.Get<VisibleUsersChecker>().GetUsersVisibleToCurrentUserAsync(userIds)).Select(a => a.UserId).ToArray();
    }
}

internal static class UpdaterExtensions
{
    /// <summary>
    /// Applies the change, commits and waits for the commit, then disposes the updater even if the
    /// change throws.
    /// </summary>
    public static void Apply(this IGlobalAppSettingsUpdater updater, Action<IGlobalAppSettingsUpdater> change)
    {
        using (updater)
        {
            change(updater);
            updater.CommitAsync().Wait();
        }
    }
}
