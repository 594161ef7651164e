using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

public class LeaveTypeDatabase(ServerDatabase database)
{
    /// <summary>
    /// Removes every leave type of the tenant, which is the whole server database.
    /// </summary>
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) =>
        database.ExecuteAsync($"DELETE FROM leave_types", cancellationToken);
}
