using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Shared.Timelines;

public class Timeline
{
    public string TimelineKey { get; set; }

    public int OwnerId { get; set; }

    public string SchemaName { get; set; }

    public string DisplayName { get; set; }

    /// <summary>
    /// The device the timeline comes from; null for a timeline kept on the server.
    /// </summary>
    public string DeviceName { get; set; }

    public TimelineOwner Owner => new(OwnerId);

    public ChangeLogSchema Schema => new(new ChangeLogSchemaType(SchemaName));

    public string GetDeviceDisplayName(string environment) => environment == null ? DeviceName ?? "" : $"{DeviceName} ({environment})";
}
