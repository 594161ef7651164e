/*
 * Hands out opened connections to one SQLite file and runs parameterised commands on them. The
 * first connection request builds the connection string and creates the tables, and every later
 * call reuses that string. Callers own each connection they open and must dispose it.
 */
using Microsoft.Data.Sqlite;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// The SQLite timeline storage provider: one file under the data folder with timelines, their tags and
/// documents. Its tables are created on first use.
/// </summary>
public class SqliteStorage(GlobalAppSettings appSettings)
{
    /// <summary>
    /// Every statement uses IF NOT EXISTS, so running the script against an existing file leaves
    /// its tables and rows as they are.
    /// </summary>
    private const string Schema =
        """
        CREATE TABLE IF NOT EXISTS timelines (timeline_key TEXT PRIMARY KEY, owner_id INTEGER NOT NULL, schema_name TEXT NOT NULL,
            display_name TEXT, device_name TEXT);
        CREATE TABLE IF NOT EXISTS tags (id INTEGER PRIMARY KEY, timeline_key TEXT NOT NULL, start_time TEXT NOT NULL,
            end_time TEXT NOT NULL, tags TEXT NOT NULL, mode TEXT);
        CREATE TABLE IF NOT EXISTS documents (collection TEXT NOT NULL, id TEXT NOT NULL, updated_utc_time TEXT NOT NULL,
            content TEXT, PRIMARY KEY (collection, id));
        """;

    /// <summary>
    /// Lazy runs this once, at the first Value read, so the data folder is read and the tables are
    /// made only then. With Lazy's default thread-safe mode, an exception thrown here is cached and
    /// rethrown on every later read.
    /// </summary>
    private readonly Lazy<string> _connectionString = new(() =>
    {
        var connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(appSettings.GetSnapshot().DataDir(), "timelines.db"),
        }.ToString();
        using var connection = new SqliteConnection(connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = Schema;
        command.ExecuteNonQuery();
        return connectionString;
    });

    public async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(_connectionString.Value);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        return connection;
    }

    /// <summary>
    /// Opens a connection for this one command and disposes it afterwards; returns the count of
    /// affected rows.
    /// </summary>
    public async Task<int> ExecuteAsync(string sql, CancellationToken cancellationToken, params (string Name, object Value)[] parameters)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = CreateCommand(connection, sql, parameters);
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public static SqliteCommand CreateCommand(SqliteConnection connection, string sql, params (string Name, object Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            // A null value is sent as DBNull so that it binds as SQL NULL.
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        return command;
    }
}
