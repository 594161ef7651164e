/*
 * Deletes all leaves rows of one user; the anonymous object's user_id property binds :user_id.
 */
using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

public class LeaveService(ServerDatabase database)
{
    public Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken) =>
        database.ExecuteAsync($"DELETE FROM leaves WHERE user_id = :user_id", new { user_id = userId }, cancellationToken);
}
