/*
 * Reads every row of the assignments table and builds an AssignmentUpdater over the same database.
 * Each row becomes an Assignment whose id pairs the row's key with its user ids, and whose data is
 * the row's Data text.
 */
using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

public class AssignmentUpdaterFactory(ServerDatabase database)
{
    public async Task<AssignmentUpdater> CreateAsync(CancellationToken cancellationToken)
    {
        var rows = await database.GetListAsync<AssignmentRow>($"SELECT * FROM assignments", null, cancellationToken).ConfigureAwait(false);
        return new AssignmentUpdater(database, rows.Select(a => new Assignment(new AssignmentId(a.Key, a.UserIds), a.Data)));
    }

    private class AssignmentRow
    {
        public string Key { get; set; }

        public int[] UserIds { get; set; }

        public string Data { get; set; }
    }
}
