/*
 * Tests removing a user's data. RemoveAllUserReferences is checked against another user's
 * untouched data, and deleting, deactivating and disabling users are checked for which references
 * remain. Seed helpers write rows straight into the ServerDatabase with PostgreSQL syntax, plus
 * SQLite timelines, screenshot folders and user-scoped settings. Count helpers then compare
 * per-user totals before and after the service calls.
 */
using System.Runtime.CompilerServices;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Tests;

public class UserDeletionTests
{
    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// Each of these tables gets one row per user: roles and team membership from the test setup,
    /// the rest from SeedAsync.
    /// </summary>
    private static readonly string[] UserTables = ["server_roles_users", "leaves", "notifications", "annual_leaves", "teams_users"];

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task RemovingEveryReferenceTakesOnlyTheUsersDataAlong(bool multitenancy)
    {
        // The test runs with multitenancy off and on, since the shared rows in assignments,
        // leave_types and tag_combination_lists are handled differently.
        using var installation = new TestInstallation(settings => settings["multitenancy"]!["enabled"] = multitenancy);
        // Both users are administrators and share one team, which puts a row for each of them in
        // server_roles_users and teams_users.
        var ann = await installation.CreateUserAsync("ann@example.com", "pw", "administrator");
        var bob = await installation.CreateUserAsync("bob@example.com", "pw", "administrator");
        await installation.Get<TeamDatabase>().SaveAsync(new Team { Name = "Team", Members = [new TeamMember { UserId = ann.UserId }, new TeamMember { UserId = bob.UserId }] }, None);
        await SeedAsync(installation, ann.UserId, "ann");
        await SeedAsync(installation, bob.UserId, "bob");

        await installation.Get<UserService>().RemoveAllUserReferences(ann, None);

        // Ann's record is gone, even when users marked as deleted are included.
        Assert.Empty(await installation.Get<IUserDatabase>().GetAsync(UserDatabaseQuery.All.WithUserId(ann.UserId) with { IncludeMarkedAsDeleted = true }, None));
        Assert.Equal([bob.UserId], (await installation.Get<ITimelineService>().GetTimelinesAsync(None)).Select(a => a.OwnerId));
        foreach (var table in UserTables)
        {
            // The table name is part of the tuple so a failure shows which table kept the wrong
            // count.
            Assert.Equal((table, 0L, 1L), (table, await CountAsync(installation, table, ann.UserId), await CountAsync(installation, table, bob.UserId)));
        }

        // Bob's settings row holds his id inside JSON, so it is counted by that field rather than
        // a user_id column.
        Assert.Equal(1L, await CountAsync(installation, "settings", bob.UserId));
        // Screenshot folders are named by user id, and only Bob's remains.
        Assert.Equal([bob.UserId.ToString()], Directory.GetDirectories(Path.Combine(installation.Dir, "data", "screenshots")).Select(Path.GetFileName));
        Assert.Null(installation.AppSettings.GetSnapshotForGlobalScope([SettingsScopes.User(ann.UserId)], false).Get<string>("dashboard"));
        Assert.Equal("bob", installation.AppSettings.GetSnapshotForGlobalScope([SettingsScopes.User(bob.UserId)], false).Get<string>("dashboard"));
        // Without multitenancy only Bob's assignment a{id} is kept. With it, no assignment is
        // left.
        Assert.Equal(multitenancy ? [] : [$"a{bob.UserId}"], await GetAsync(installation, "SELECT key AS text FROM assignments"));
        // The four rows are two leave types and two tag combination lists, one of each per user.
        // Without multitenancy all four stay; with it none do.
        Assert.Equal(multitenancy ? 0 : 4, (await GetAsync(installation, "SELECT name AS text FROM leave_types UNION ALL SELECT name FROM tag_combination_lists")).Length);
    }

    [Fact]
    public async Task DeletedAndDeactivatedUsersAreFlaggedAndTheirReferencesRemoved()
    {
        using var installation = new TestInstallation();
        var service = installation.Get<UserService>();
        var ann = await installation.CreateUserAsync("ann@example.com", "pw");
        var bob = await installation.CreateUserAsync("bob@example.com", "pw");
        var carol = await installation.CreateUserAsync("carol@example.com", "pw");
        foreach (var user in new[] { ann, bob, carol })
        {
            await SeedReferencesAsync(installation, user.UserId);
        }

        // Carol is deleted, Ann deactivated and Bob disabled. Each user starts with four
        // references: one notification, one login log entry and two settings.
        await service.DeleteAsync(carol.UserId, None);
        var deactivated = await service.DeactivateAsync(ann, None);
        var disabled = await service.DeactivateUserAsync(bob, None);
        // Deleting and deactivating remove the references, while disabling keeps Bob's four.
        Assert.Equal((0L, 4L, 0L), (await CountReferencesAsync(installation, ann.UserId), await CountReferencesAsync(installation, bob.UserId), await CountReferencesAsync(installation, carol.UserId)));
        // Carol gets new references after deletion, so the later sweep has something to remove.
        await SeedReferencesAsync(installation, carol.UserId);
        await service.RemoveAllDeletedUserReferencesAsync(None);

        // The deactivated user comes back flagged as deleted with no display name.
        Assert.Equal((true, null), (deactivated!.Deleted, deactivated.DisplayName));
        // Four user_removing log entries are written with these removed-row counts. They are
        // sorted before comparing, so their order does not matter.
        Assert.Equal(["0", "1", "1", "1"], (await GetAsync(installation, "SELECT data->>'removed_rows_count' AS text FROM log_entries WHERE type = 'user_removing'")).Order());
        Assert.Equal((0L, 4L), (await CountReferencesAsync(installation, carol.UserId), await CountReferencesAsync(installation, bob.UserId)));
        Assert.NotNull(disabled!.DisabledAtUtc);
        // The default query lists only Bob: Ann and Carol are marked deleted, and a disabled user
        // is still listed.
        Assert.Equal([bob.UserId], (await installation.Get<IUserDatabase>().GetAsync(UserDatabaseQuery.All, None)).Select(a => a.UserId));
        Assert.Equal([ann.UserId, bob.UserId, carol.UserId], (await installation.Get<IUserDatabase>().GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, None)).Select(a => a.UserId).Order());
        // An unknown user id gives null rather than an exception.
        Assert.Null(await service.DeactivateAsync(new ServerUser { Id = 999 }, None));
    }

    /// <summary>
    /// A user notification, a login log entry and two timeline settings holding the user's id.
    /// </summary>
    private static async Task SeedReferencesAsync(TestInstallation installation, int userId)
    {
        var database = installation.Get<ServerDatabase>();
        var parameters = new { user_id = userId };
        await database.ExecuteAsync($"INSERT INTO user_notifications (user_id) VALUES (:user_id)", parameters, None);
        await database.ExecuteAsync($"INSERT INTO log_entries (level, type, data) VALUES ('information', 'login', json_build_object('user_id', :user_id::text))", parameters, None);
        await database.ExecuteAsync($"INSERT INTO settings (key, value_json) VALUES ('TimelineIdLast' || :user_id, :user_id::text), ('UserTimelineNumeric_' || :user_id, :user_id::text)", parameters, None);
    }

    /// <summary>
    /// Totals the three kinds of reference for the user. The settings part matches any row whose
    /// value_json equals the id's text.
    /// </summary>
    private static Task<long> CountReferencesAsync(TestInstallation installation, int userId) =>
        installation.Get<ServerDatabase>().GetScalarAsync<long>(
            $"""
            SELECT (SELECT count(*) FROM user_notifications WHERE user_id = :user_id)
                + (SELECT count(*) FROM log_entries WHERE type = 'login' AND data->>'user_id' = :user_id::text)
                + (SELECT count(*) FROM settings WHERE value_json = :user_id::text)
            """,
            new { user_id = userId }, None);

    /// <summary>
    /// Writes one row per user-linked table and a settings row with the id in a UserId JSON field.
    /// Then n{id} and a{id} rows for the shared tables, a SQLite timeline named timeline{id}, a
    /// screenshot folder named by id, and the user's dashboard setting set to name.
    /// </summary>
    private static async Task SeedAsync(TestInstallation installation, int userId, string name)
    {
        var database = installation.Get<ServerDatabase>();
        var parameters = new { user_id = userId, name = "n" + userId, key = "a" + userId };
        await database.ExecuteAsync($"INSERT INTO leaves (user_id) VALUES (:user_id)", parameters, None);
        await database.ExecuteAsync($"INSERT INTO notifications (user_id) VALUES (:user_id)", parameters, None);
        await database.ExecuteAsync($"INSERT INTO annual_leaves (user_id) VALUES (:user_id)", parameters, None);
        await database.ExecuteAsync($"INSERT INTO leave_types (name) VALUES (:name)", parameters, None);
        await database.ExecuteAsync($"INSERT INTO tag_combination_lists (name) VALUES (:name)", parameters, None);
        await database.ExecuteAsync($"INSERT INTO assignments (key, user_ids) VALUES (:key, ARRAY[:user_id])", parameters, None);
        await database.ExecuteAsync(
            $"INSERT INTO settings (key, value_json) VALUES ('UserPreferences:CustomWorkTimeSettings', json_build_object('UserId', :user_id)::text)", parameters, None);
        await installation.Get<SqliteStorage>().ExecuteAsync("INSERT INTO timelines (timeline_key, owner_id, schema_name) VALUES ($key, $owner, 'Tag')",
            None, ("$key", "timeline" + userId), ("$owner", userId));
        Directory.CreateDirectory(Path.Combine(installation.Dir, "data", "screenshots", userId.ToString()));
        using var updater = await installation.AppSettings.GetUpdaterAsync([SettingsScopes.User(userId)]);
        updater.Set("dashboard", name);
        await updater.CommitAsync();
    }

    /// <summary>
    /// Settings are counted by the UserId field in their JSON, and other tables by a user_id
    /// column. The table name goes into the SQL text, and only user_id is bound as a parameter.
    /// </summary>
    private static Task<long> CountAsync(TestInstallation installation, string table, int userId) =>
        installation.Get<ServerDatabase>().GetScalarAsync<long>(
            FormattableStringFactory.Create(table == "settings"
                ? "SELECT count(*) FROM settings WHERE value_json::jsonb->>'UserId' = :user_id::text"
                : $"SELECT count(*) FROM {table} WHERE user_id = :user_id"),
            new { user_id = userId }, None);

    /// <summary>
    /// The query must name its column text so that it maps onto Row.Text.
    /// </summary>
    private static async Task<string[]> GetAsync(TestInstallation installation, string sql) =>
        (await installation.Get<ServerDatabase>().GetListAsync<Row>(FormattableStringFactory.Create(sql), null, None)).Select(a => a.Text).ToArray();

    private class Row
    {
        public string Text { get; set; }
    }
}
