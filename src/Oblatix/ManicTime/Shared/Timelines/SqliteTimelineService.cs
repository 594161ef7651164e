/*
 * Serves timelines from the SQLite storage. Every read goes through one private query that appends
 * a WHERE clause and maps each row to a Timeline. Deletion removes a timeline's tags and its row
 * in one command, then logs who deleted it and why.
 */
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Timelines;

public class SqliteTimelineService(SqliteStorage storage) : ITimelineService
{
    /// <summary>
    /// SingleOrDefault gives null for an unknown key; timeline_key is the primary key, so at most
    /// one row can match.
    /// </summary>
    public async Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken) =>
        (await ReadAsync("WHERE timeline_key = $key", cancellationToken, ("$key", timelineKey)).ConfigureAwait(false)).SingleOrDefault();

    public Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken) => ReadAsync("", cancellationToken);

    public async Task DeleteTimelineAsync(string timelineKey, string reason, int? deletedByUserId, CancellationToken cancellationToken)
    {
        // One command runs both statements, binding the single $key parameter to each.
        await storage.ExecuteAsync("DELETE FROM tags WHERE timeline_key = $key; DELETE FROM timelines WHERE timeline_key = $key",
            cancellationToken, ("$key", timelineKey)).ConfigureAwait(false);
        ApplicationLog.WriteInfo("Timeline {0} deleted by user {1}: {2}", timelineKey, deletedByUserId, reason);
    }

    /// <summary>
    /// The where text is appended as raw SQL, so values must come in as parameters; an empty string
    /// reads every timeline.
    /// </summary>
    private async Task<Timeline[]> ReadAsync(string where, CancellationToken cancellationToken, params (string, object)[] parameters)
    {
        await using var connection = await storage.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = SqliteStorage.CreateCommand(connection,
            "SELECT timeline_key, owner_id, schema_name, display_name, device_name FROM timelines " + where, parameters);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var timelines = new List<Timeline>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Columns are read by position in SELECT order; the nullable display and device names
            // come back as null.
            timelines.Add(new Timeline
            {
                TimelineKey = reader.GetString(0),
                OwnerId = reader.GetInt32(1),
                SchemaName = reader.GetString(2),
                DisplayName = reader.IsDBNull(3) ? null : reader.GetString(3),
                DeviceName = reader.IsDBNull(4) ? null : reader.GetString(4),
            });
        }

        return timelines.ToArray();
    }
}
