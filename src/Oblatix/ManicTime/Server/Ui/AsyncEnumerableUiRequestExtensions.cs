/*
 * Streams an async sequence as newline-delimited JSON using the shared non-indented UI options;
 * each item is followed by a newline and a flush, so a reader can consume each record as soon as
 * it is written.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.Ui;

public static class AsyncEnumerableUiRequestExtensions
{
    private static readonly byte[] NewLine = "\n"u8.ToArray();

    public static async Task WriteToNdJsonStreamAsync<T>(this IAsyncEnumerable<T> items, Stream stream,
        CancellationToken cancellationToken = default)
    {
        await foreach (var item in items.WithCancellation(cancellationToken))
        {
            // The cancellation token is not passed to serialization, so it is observed only
            // between items and during the newline write and flush.
            await JsonSerializer.SerializeAsync(stream, item, UiRequestJsonOptions.DefaultNotIndented);
            await stream.WriteAsync(NewLine, cancellationToken);
            await stream.FlushAsync(cancellationToken);
        }
    }
}
