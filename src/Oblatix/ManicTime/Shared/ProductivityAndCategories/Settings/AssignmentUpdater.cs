/*
 * Edits an in-memory list of assignments. On commit, it deletes every row of the assignments table
 * whose key was removed here, whatever that row's user list.
 */
using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

/// <summary>
/// Changes a copy of all assignments; CommitAsync removes from the database what was removed here.
/// </summary>
public class AssignmentUpdater(ServerDatabase database, IEnumerable<Assignment> assignments) : IDisposable
{
    private readonly List<Assignment> _assignments = assignments.ToList();
    private readonly List<string> _removedKeys = [];

    public void DeleteAll() => DeleteRange(_ => true);

    public void DeleteRange(Func<Assignment, bool> predicate)
    {
        // Keys are collected before the removal, and the predicate runs twice for each assignment.
        _removedKeys.AddRange(_assignments.Where(predicate).Select(a => a.Id.Key));
        _assignments.RemoveAll(a => predicate(a));
    }

    public async Task CommitAsync(CancellationToken cancellationToken)
    {
        await database.ExecuteAsync($"DELETE FROM assignments WHERE key = ANY(:keys)", new { keys = _removedKeys.ToArray() }, cancellationToken)
            .ConfigureAwait(false);
        // After clearing, a second commit deletes nothing more unless more keys were removed.
        _removedKeys.Clear();
    }

    public void Dispose()
    {
    }
}
