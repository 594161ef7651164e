using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

public class TagCombinationListDatabase(ServerDatabase database)
{
    /// <summary>
    /// Removes every tag combination list of the tenant, which is the whole server database.
    /// </summary>
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) =>
        database.ExecuteAsync($"DELETE FROM tag_combination_lists", cancellationToken);
}
