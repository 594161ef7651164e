namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>
/// One async lock a key: callers with the same key run one at a time, other keys don't wait.
/// </summary>
public class AsyncLockWithKey(bool removeReleasedKeys)
{
    private readonly Dictionary<string, (SemaphoreSlim Semaphore, int Users)> _locks = new();

    /// <summary>
    /// Waits for the key's lock, at most the timeout when one is given (TimeoutException past it).
    /// </summary>
    public async Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken, TimeSpan? timeout = null)
    {
        SemaphoreSlim semaphore;
        lock (_locks)
        {
            var entry = _locks.TryGetValue(key, out var found) ? found : (Semaphore: new SemaphoreSlim(1, 1), Users: 0);
            _locks[key] = (entry.Semaphore, entry.Users + 1);
            semaphore = entry.Semaphore;
        }

        try
        {
            if (!await semaphore.WaitAsync(timeout ?? Timeout.InfiniteTimeSpan, cancellationToken).ConfigureAwait(false))
            {
                throw new TimeoutException($"Lock on {key} was not taken within {timeout}.");
            }
        }
        catch
        {
            Leave(key);
            throw;
        }

        return new Releaser(() =>
        {
            semaphore.Release();
            Leave(key);
        });
    }

    private void Leave(string key)
    {
        lock (_locks)
        {
            var entry = _locks[key];
            if (entry.Users == 1 && removeReleasedKeys)
            {
                _locks.Remove(key);
            }
            else
            {
                _locks[key] = (entry.Semaphore, entry.Users - 1);
            }
        }
    }

    private sealed class Releaser(Action release) : IDisposable
    {
        public void Dispose() => release();
    }
}
