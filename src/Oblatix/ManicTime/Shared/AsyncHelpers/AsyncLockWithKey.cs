using System.Collections.Concurrent;

namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>
/// Runs work for one key at a time; work for other keys runs alongside. The locks are shared by
/// every instance, so that instances held by per-request services still exclude each other.
/// </summary>
public class AsyncLockWithKey(bool ignoreCase)
{
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Locks = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> LocksIgnoringCase = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = ignoreCase ? LocksIgnoringCase : Locks;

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
