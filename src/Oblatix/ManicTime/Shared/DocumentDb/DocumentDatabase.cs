/*
 * Streams the id and last update time of every document in one collection from the timeline SQLite
 * storage. Rows are read one by one as the caller enumerates, and the connection stays open until
 * the enumeration ends or is abandoned.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>
/// Documents kept in the timeline storage, by collection and id.
/// </summary>
public class DocumentDatabase(SqliteStorage storage)
{
    public async IAsyncEnumerable<DocumentMetadata> GetMetadataAsync(string collection, DocumentQuery query,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await using var connection = await storage.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = SqliteStorage.CreateCommand(connection,
            "SELECT id, updated_utc_time FROM documents WHERE collection = $collection", ("$collection", collection));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Stored times are text parsed with the invariant culture; text without a zone is
            // taken as UTC, and the result is always UTC-kinded.
            yield return new DocumentMetadata(reader.GetString(0),
                DateTime.Parse(reader.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal));
        }
    }
}
