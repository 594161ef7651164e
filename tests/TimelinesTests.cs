/*
 * Tests merging a user's timeline into the server tag timeline, the locks the merge waits on, the
 * timeline error message and the document version token. CreateWithTimelinesAsync seeds SQLite
 * with three timelines: 'server' and 'source' owned by 1 with the Tag schema, and 'other' owned by
 * 2 with the Application schema. It also adds one tag 'a' on 'source'. MergeAsync runs the merge
 * as user 1 holding a single operation. ReadAsync turns the first column of each row into a string
 * for comparison.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;

namespace Tests;

public class TimelinesTests
{
    [Fact]
    public async Task MergeMovesTagsIntoServerTagTimelineAndDeletesSource()
    {
        using var installation = await CreateWithTimelinesAsync();

        await MergeAsync(installation, "source", Operation.EditTimelines);

        // The tag now sits on the server timeline with mode FromAddon, and only 'server' is left
        // among owner 1's timelines, so the source timeline was deleted.
        Assert.Equal(["server a FromAddon"], await ReadAsync(installation, "SELECT timeline_key || ' ' || tags || ' ' || mode FROM tags"));
        Assert.Equal(["server"], await ReadAsync(installation, "SELECT timeline_key FROM timelines WHERE owner_id = 1"));
    }

    /// <summary>
    /// Locking either the target or the source timeline must hold the merge back.
    /// </summary>
    [Theory]
    [InlineData("server")]
    [InlineData("source")]
    public async Task MergeWaitsForTimelineLocksAndKeepsWhatWasWrittenMeanwhile(string lockedTimelineKey)
    {
        using var installation = await CreateWithTimelinesAsync();
        Task merge;
        // The lock is held until the using block ends, and the merge is started inside it.
        using (await installation.Get<TimelineLockService>().LockTimelineForUpdateAsync(lockedTimelineKey, TimeSpan.Zero, CancellationToken.None))
        {
            merge = MergeAsync(installation, "source", Operation.EditTimelines);
            // After 300 ms the merge must still be pending, which shows it is blocked on the lock.
            await Task.Delay(300);
            Assert.False(merge.IsCompleted);
            // Tag 'b' is written to the source while the merge waits, and is then expected on the
            // server timeline next to 'a'.
            await installation.Get<SqliteStorage>().ExecuteAsync(
                "INSERT INTO tags (timeline_key, start_time, end_time, tags) VALUES ('source', '2024-05-01T10:00', '2024-05-01T11:00', 'b')", CancellationToken.None);
        }

        await merge;
        Assert.Equal(["server a", "server b"], await ReadAsync(installation, "SELECT timeline_key || ' ' || tags FROM tags ORDER BY tags"));
    }

    /// <summary>
    /// 'missing' has no timeline, 'other' belongs to owner 2, 'server' is the merge target itself,
    /// and ViewUsers lacks the EditTimelines right the other cases hold.
    /// </summary>
    [Theory]
    [InlineData("missing", Operation.EditTimelines, typeof(NotFoundException))]
    [InlineData("other", Operation.EditTimelines, typeof(OperationValidationException))]
    [InlineData("server", Operation.EditTimelines, typeof(OperationValidationException))]
    [InlineData("source", Operation.ViewUsers, typeof(UnauthorizedAccessException))]
    public async Task MergeIsRefused(string timelineKey, Operation operation, Type exceptionType)
    {
        using var installation = await CreateWithTimelinesAsync();

        await Assert.ThrowsAsync(exceptionType, () => MergeAsync(installation, timelineKey, operation));

        // The seeded tag on 'source' is still there after each refusal.
        Assert.Equal(["source a"], await ReadAsync(installation, "SELECT timeline_key || ' ' || tags FROM tags"));
    }

    /// <summary>
    /// The message lists the key, owner name, environment and schema when the timeline exists. For
    /// 'other', owner 2 has no user, and 'other' has no environment, so those two parts are empty.
    /// For 'missing' only the key is given.
    /// </summary>
    [Theory]
    [InlineData("source", "Error on timeline source, Ann, laptop, Tag. ")]
    [InlineData("other", "Error on timeline other, , , Application. ")]
    [InlineData("missing", "Error on timeline missing. ")]
    public async Task TimelineErrorMessageNamesTimelineWhenKnown(string timelineKey, string expected)
    {
        using var installation = await CreateWithTimelinesAsync();
        // Ann becomes owner 1, whose name the 'source' message shows.
        await installation.CreateUserAsync("Ann", "secret");
        var exception = new InvalidOperationException("failed");

        // The expected text is the prefix followed directly by the exception's string form.
        Assert.Equal(expected + exception, await installation.Get<ErrorHelper>().CreateTimelineErrorMessageAsync(exception, timelineKey, CancellationToken.None));
    }

    [Fact]
    public async Task DocumentVersionTokenIsNullWithoutDocumentsAndCached()
    {
        using var installation = new TestInstallation();
        var provider = installation.Get<DocumentVersionTokenProvider>();

        // With no documents the token is null.
        Assert.Null(await provider.ComputeVersionTokenAsync());
        await SetDocumentTimeAsync(installation, "2024-05-01T00:00:00Z");
        // The same provider still returns null after a document exists, so its first result is
        // cached.
        Assert.Null(await provider.ComputeVersionTokenAsync());
    }

    [Fact]
    public async Task DocumentVersionTokenIsTheSameForAnyTimeOnOneDay()
    {
        using var installation = new TestInstallation();
        var tokens = new List<string>();
        foreach (var time in new[] { "2024-05-01T00:00:00Z", "2024-05-01T23:59:59Z", "2024-05-02T00:00:00Z" })
        {
            await SetDocumentTimeAsync(installation, time);
            // A new provider is built for each time so the cache from the previous call cannot be
            // reused.
            tokens.Add(await new DocumentVersionTokenProvider(installation.Get<DocumentDatabase>()).ComputeVersionTokenAsync());
        }

        // Two times on 1 May give one token, and midnight of 2 May gives another.
        Assert.NotNull(tokens[0]);
        Assert.Equal(tokens[0], tokens[1]);
        Assert.NotEqual(tokens[1], tokens[2]);
    }

    /// <summary>
    /// The installation is returned undisposed; the calling test disposes it with using.
    /// </summary>
    private static async Task<TestInstallation> CreateWithTimelinesAsync()
    {
        var installation = new TestInstallation();
        await installation.Get<SqliteStorage>().ExecuteAsync(
            """
            INSERT INTO timelines VALUES ('server', 1, 'Tag', 'Tags', NULL), ('source', 1, 'Tag', 'Tags', 'laptop'), ('other', 2, 'Application', NULL, NULL);
            INSERT INTO tags (timeline_key, start_time, end_time, tags) VALUES ('source', '2024-05-01T08:00', '2024-05-01T09:00', 'a');
            """, CancellationToken.None);
        return installation;
    }

    private static async Task MergeAsync(TestInstallation installation, string timelineKey, Operation operation)
    {
        // The scope sets user 1 as current, with only the given operation in the token and the
        // user's settings scope. The merge runs while the scope is open.
        using (installation.Get<IUserContextScopeFactory>().Create(new UserContext(new ServerUser { Id = 1 }, new AuthorizationToken(new HashSet<Operation> { operation }), SettingsScopes.User(1))))
        {
            await installation.Get<MyTimelinesControllerService>().MergeTimelineIntoServerTagTimelineAsync(timelineKey, CancellationToken.None);
        }
    }

    /// <summary>
    /// INSERT OR REPLACE keeps one row for ('Document', '1'), so each call only moves its updated
    /// time.
    /// </summary>
    private static Task SetDocumentTimeAsync(TestInstallation installation, string time) =>
        installation.Get<SqliteStorage>().ExecuteAsync(
            "INSERT OR REPLACE INTO documents (collection, id, updated_utc_time) VALUES ('Document', '1', $time)", CancellationToken.None, ("$time", time));

    /// <summary>
    /// Each row's first column is read as a string, in the order the SQL returns the rows.
    /// </summary>
    private static async Task<List<string>> ReadAsync(TestInstallation installation, string sql)
    {
        await using var connection = await installation.Get<SqliteStorage>().OpenAsync(CancellationToken.None);
        await using var reader = await SqliteStorage.CreateCommand(connection, sql).ExecuteReaderAsync();
        var rows = new List<string>();
        while (await reader.ReadAsync())
        {
            rows.Add(reader.GetString(0));
        }

        return rows;
    }
}
