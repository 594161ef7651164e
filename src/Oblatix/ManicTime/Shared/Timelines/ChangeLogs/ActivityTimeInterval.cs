namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

public record ActivityTimeInterval(DateTimeOffset StartTime, DateTimeOffset EndTime)
{
    /// <summary>
    /// Null unless both times are set and the start is not after the end.
    /// </summary>
    public static ActivityTimeInterval? CreateValidOrNull(DateTimeOffset? startTime, DateTimeOffset? endTime) =>
        startTime != null && endTime != null && startTime <= endTime ? new ActivityTimeInterval(startTime.Value, endTime.Value) : null;

    public KeyValuePair<string, object?> CreateFieldValue() => new("timeInterval", this);
}
