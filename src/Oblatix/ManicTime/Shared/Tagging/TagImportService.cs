using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.Tagging;

public class TagImportService(SqliteStorage storage)
{
    /// <summary>
    /// Copies every tag of the source timeline into the target, marked with the mode.
    /// </summary>
    public Task ImportFromTimelineAsync(Timeline target, Timeline source, TagMode mode, CancellationToken cancellationToken) =>
        storage.ExecuteAsync(
            "INSERT INTO tags (timeline_key, start_time, end_time, tags, mode) SELECT $target, start_time, end_time, tags, $mode FROM tags WHERE timeline_key = $source",
            cancellationToken, ("$target", target.TimelineKey), ("$mode", mode.ToString()), ("$source", source.TimelineKey));
}
