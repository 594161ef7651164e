namespace Oblatix.ManicTime.Shared.TimeProviders;

public class Clock(TimeProvider timeProvider)
{
    public static readonly Clock System = new(TimeProvider.System);

    /// <summary>
    /// Now in UTC, the kind that stored times have.
    /// </summary>
    public DateTime DateTimeNow() => timeProvider.GetUtcNow().UtcDateTime;
}
