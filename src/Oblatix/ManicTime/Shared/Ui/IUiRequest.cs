namespace Oblatix.ManicTime.Shared.Ui;

/// <summary>
/// A request from the UI, posted by its type's name; its result is answered as JSON, or as NDJSON lines
/// when it is an async sequence.
/// </summary>
public interface IUiRequest
{
    Task<object> HandleAsync(IServiceProvider services, CancellationToken cancellationToken);
}
