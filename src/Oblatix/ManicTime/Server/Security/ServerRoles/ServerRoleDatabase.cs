/*
 * Keeps role membership in server_roles_users and reads each role's operations array from
 * server_roles. All queries run through ServerDatabase with snake_case parameters.
 */
using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

/// <summary>
/// Server roles and their members; a role holds the operations its members may do.
/// </summary>
public class ServerRoleDatabase(ServerDatabase database)
{
    public Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken) =>
        database.ExecuteAsync($"DELETE FROM server_roles_users WHERE user_id = :user_id", new { user_id = userId }, cancellationToken);

    public async Task<HashSet<Operation>> GetOperationsAsync(int userId, CancellationToken cancellationToken)
    {
        // unnest turns each role's operations array into rows, and DISTINCT drops operations
        // repeated across roles. Each text value is parsed into Operation by name, so an unknown
        // name throws.
        FormattableString sql =
            $"""
             SELECT DISTINCT unnest(r.operations) AS operation
             FROM server_roles r
             INNER JOIN server_roles_users ru ON ru.role_id = r.id
             WHERE ru.user_id = :user_id
             """;

        var rows = await database.GetListAsync<RoleOperation>(sql, new { user_id = userId }, cancellationToken).ConfigureAwait(false);
        return rows.Select(a => a.Operation).ToHashSet();
    }

    /// <summary>
    /// Adding a membership that conflicts with a table constraint is ignored instead of raising an
    /// error.
    /// </summary>
    public Task AddUserToServerRoleAsync(string roleId, int userId, CancellationToken cancellationToken) =>
        database.ExecuteAsync($"INSERT INTO server_roles_users (role_id, user_id) VALUES (:role_id, :user_id) ON CONFLICT DO NOTHING",
            new { role_id = roleId, user_id = userId }, cancellationToken);

    /// <summary>
    /// Row type whose Operation property receives the column aliased as operation.
    /// </summary>
    private class RoleOperation
    {
        public Operation Operation { get; set; }
    }
}
