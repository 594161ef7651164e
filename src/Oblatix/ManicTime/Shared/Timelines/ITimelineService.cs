namespace Oblatix.ManicTime.Shared.Timelines;

public interface ITimelineService
{
    /// <summary>
    /// Null when no timeline has the key.
    /// </summary>
    Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);

    Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Deletes the timeline with its tags; the reason and the deleting user are logged.
    /// </summary>
    Task DeleteTimelineAsync(string timelineKey, string reason, int? deletedByUserId, CancellationToken cancellationToken);
}
