namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// Owner of a timeline, by user id; Timeline.Owner builds it from OwnerId.
/// </summary>
public record TimelineOwner(int UserId);
