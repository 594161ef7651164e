/*
 * Stores ServerUser rows in the users table through ServerDatabase. The column lists are derived
 * once from ServerUser's writable properties, so the insert and update SQL follow the class. Every
 * read goes through GetAsync, whose query object supplies the filter parameters, and the
 * convenience readers only narrow that query. SaveAsync chooses insert or update by Id and returns
 * the row as stored.
 */
using System.Runtime.CompilerServices;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Persistence;

/// <summary>
/// The user store: the users table, one column per settable property of ServerUser.
/// </summary>
public class UserDatabase(ServerDatabase database) : IUserDatabase
{
    /// <summary>
    /// Id is left out, so an insert lets the database assign it. An update still binds Id as :id,
    /// because CreateCommand adds every property.
    /// </summary>
    private static readonly string[] Columns = typeof(ServerUser).GetProperties()
        .Where(a => a.CanWrite && a.Name != nameof(ServerUser.Id))
        .Select(a => ServerDatabase.ToSnakeCase(a.Name))
        .ToArray();

    private static readonly string InsertSql =
        $"INSERT INTO users ({string.Join(", ", Columns)}) VALUES ({string.Join(", ", Columns.Select(a => ":" + a))}) RETURNING *";

    private static readonly string UpdateSql =
        $"UPDATE users SET {string.Join(", ", Columns.Select(a => $"{a} = :{a}"))} WHERE id = :id RETURNING *";

    public async Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken)
    {
        // A filter is skipped when its parameter is NULL or false. The ::text and ::int[] casts
        // give PostgreSQL a type for a null parameter. The query's properties must snake_case to
        // user_type, user_key, user_ids, include_marked_as_deleted and include_archived.
        FormattableString sql =
            $"""
             SELECT * FROM users
             WHERE (:user_type::text IS NULL OR user_type = :user_type)
             AND (:user_key::text IS NULL OR user_key = :user_key)
             AND (:user_ids::int[] IS NULL OR id = ANY(:user_ids))
             AND (:include_marked_as_deleted OR NOT deleted)
             AND (:include_archived OR NOT archived)
             ORDER BY id
             """;

        var users = await database.GetListAsync<ServerUser>(sql, query, cancellationToken).ConfigureAwait(false);
        return users.ToArray();
    }

    public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken) => GetAsync(UserDatabaseQuery.All, cancellationToken);

    public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds) =>
        GetAsync(UserDatabaseQuery.All.WithUserIds(userIds), cancellationToken);

    public async Task<List<ServerUser>> GetAllAsync(bool includeSystemUsers, OrderBy orderBy, CancellationToken cancellationToken)
    {
        // System users are filtered out in memory after every user is loaded.
        var users = (await GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).Where(a => includeSystemUsers || !a.IsSystem);
        // Only CaptionsAZ sorts, by Name ignoring case in the current culture; any other value
        // keeps id order.
        return (orderBy == OrderBy.CaptionsAZ ? users.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase) : users).ToList();
    }

    public async Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
    {
        // Id 0 means a new user and gives an insert; any other Id gives an update. RETURNING *
        // makes both return the stored row. Single throws if the update matched no row.
        var sql = FormattableStringFactory.Create(user.Id == 0 ? InsertSql : UpdateSql);
        return (await database.GetListAsync<ServerUser>(sql, user, cancellationToken).ConfigureAwait(false)).Single();
    }

    public Task UpdateAsync(ServerUser user, CancellationToken cancellationToken) => SaveAsync(user, cancellationToken);

    public Task DeleteAsync(int userId, CancellationToken cancellationToken) =>
        database.ExecuteAsync($"DELETE FROM users WHERE id = :id", new { id = userId }, cancellationToken);
}
