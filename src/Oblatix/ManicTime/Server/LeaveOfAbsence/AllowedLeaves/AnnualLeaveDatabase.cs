/*
 * Reads and deletes annual_leaves rows through ServerDatabase. Reading returns every row ordered
 * by id. Deleting binds the id from the anonymous object as the :id parameter.
 */
using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

public class AnnualLeaveDatabase(ServerDatabase database)
{
    public async Task<AnnualLeave[]> GetAllAsync(CancellationToken cancellationToken) =>
        (await database.GetListAsync<AnnualLeave>($"SELECT * FROM annual_leaves ORDER BY id", null, cancellationToken).ConfigureAwait(false)).ToArray();

    public Task DeleteAsync(int id, CancellationToken cancellationToken) =>
        database.ExecuteAsync($"DELETE FROM annual_leaves WHERE id = :id", new { id }, cancellationToken);
}
