using System.Collections.Concurrent;

namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>Runs work for one key at a time; work for other keys runs alongside.</summary>
public class AsyncLockWithKey(bool ignoreCase)
{
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    public async Task<T> RunExclusiveAsync<T>(string key, Func<Task<T>> work)
    {
        var semaphore = _locks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        await semaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            return await work().ConfigureAwait(false);
        }
        finally
        {
            semaphore.Release();
        }
    }
}
