using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Server.ServerTagging;

public class ServerTagTimelineService(ITimelineService timelineService)
{
    /// <summary>
    /// The user's tag timeline kept on the server (one without a device), or null.
    /// </summary>
    public async Task<Timeline> GetServerTagTimelineAsync(int ownerId, CancellationToken cancellationToken) =>
        (await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
        .FirstOrDefault(a => a.OwnerId == ownerId && a.SchemaName == ChangeLogSchemas.Tag.Type.Name && a.DeviceName == null);
}
