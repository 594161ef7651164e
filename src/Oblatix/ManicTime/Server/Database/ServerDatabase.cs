/*
 * Runs SQL through an Npgsql data source with four entry points: execute, scalar, list and per-row
 * callback. Each builds its command in CreateCommand, which binds every public property of the
 * parameters object as a named parameter under its snake_case name. Reading maps result columns to
 * writable properties by the same naming, once per result set, and converts each value with
 * ConvertValue. Interpolated holes in the SQL are formatted straight into the text, so only :name
 * placeholders are real parameters.
 */
using System.Data.Common;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using Npgsql;

namespace Oblatix.ManicTime.Server.Database;

/// <summary>
/// Runs SQL on the server's PostgreSQL database. Parameters (:name) are bound from the properties of an
/// object under their snake_case names, and rows are read into objects the same way.
/// </summary>
public class ServerDatabase(NpgsqlDataSource dataSource)
{
    public Task ExecuteAsync(FormattableString sql, CancellationToken cancellationToken) => ExecuteAsync(sql, null, cancellationToken);

    public async Task ExecuteAsync(FormattableString sql, object parameters, CancellationToken cancellationToken)
    {
        await using var command = CreateCommand(sql, parameters);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<T> GetScalarAsync<T>(FormattableString sql, object parameters, CancellationToken cancellationToken)
    {
        await using var command = CreateCommand(sql, parameters);
        // ExecuteScalar gives null for no row and DBNull for a NULL value. ConvertValue turns both
        // into default(T) for non-nullable value types, and into null otherwise.
        return (T)ConvertValue(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), typeof(T));
    }

    public async Task<List<T>> GetListAsync<T>(FormattableString sql, object parameters, CancellationToken cancellationToken) where T : new()
    {
        var list = new List<T>();
        await ForEachAsync<T>(sql, list.Add, parameters, cancellationToken).ConfigureAwait(false);
        return list;
    }

    public async Task ForEachAsync<T>(FormattableString sql, Action<T> action, object parameters, CancellationToken cancellationToken) where T : new()
    {
        await using var command = CreateCommand(sql, parameters);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // Column i maps to the first writable property whose snake_case name equals the column
        // name; for example UserId matches user_id. If no property matches, the entry is null and
        // that column is skipped.
        var properties = Enumerable.Range(0, reader.FieldCount)
            .Select(i => typeof(T).GetProperties().FirstOrDefault(p => p.CanWrite && ToSnakeCase(p.Name) == reader.GetName(i)))
            .ToArray();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            action(Read<T>(reader, properties));
        }
    }

    /// <summary>
    /// Puts an underscore before each capital that follows a lowercase letter or digit, then
    /// lowercases everything: UserId becomes user_id, Icon16 becomes icon16, and ID becomes id.
    /// </summary>
    public static string ToSnakeCase(string name) => Regex.Replace(name, "(?<=[a-z0-9])([A-Z])", "_$1").ToLowerInvariant();

    private static T Read<T>(DbDataReader reader, PropertyInfo[] properties) where T : new()
    {
        var item = new T();
        for (var i = 0; i < properties.Length; i++)
        {
            // Null entries are unmatched columns; each other value is converted to its property's
            // type, nullable types included.
            properties[i]?.SetValue(item, ConvertValue(reader.GetValue(i), properties[i].PropertyType));
        }

        return item;
    }

    private static object ConvertValue(object value, Type type)
    {
        // Nullable<T> targets convert to T, but the NULL case still checks the original type.
        var targetType = Nullable.GetUnderlyingType(type) ?? type;
        // A NULL value gives a default instance (0, false) for non-nullable value types and null
        // for everything else. Strings become enums by case-insensitive name, so "editsettings"
        // gives Operation.EditSettings. Values already of the target type pass through unchanged.
        // Anything else goes through Convert.ChangeType with the invariant culture, which throws
        // when no conversion exists.
        return value switch
        {
            null or DBNull => type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null,
            string text when targetType.IsEnum => Enum.Parse(targetType, text, true),
            _ when targetType.IsInstanceOfType(value) => value,
            _ => Convert.ChangeType(value, targetType, CultureInfo.InvariantCulture),
        };
    }

    private NpgsqlCommand CreateCommand(FormattableString sql, object parameters)
    {
        var command = dataSource.CreateCommand(sql.ToString(CultureInfo.InvariantCulture));
        foreach (var property in parameters?.GetType().GetProperties() ?? [])
        {
            var value = property.GetValue(parameters);
            // Enums are sent as their names, matching how ConvertValue parses them back, and null
            // is sent as DBNull. Every property is added, even if the SQL never uses it.
            command.Parameters.AddWithValue(ToSnakeCase(property.Name), value is Enum ? value.ToString() : value ?? DBNull.Value);
        }

        return command;
    }
}
