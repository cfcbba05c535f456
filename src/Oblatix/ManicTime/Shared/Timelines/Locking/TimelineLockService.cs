/*
 * Gives each timeline key its own semaphore, so the key has only one holder at a time. A waiter
 * gives up with a TimeoutException once the timeout passes.
 */
using System.Collections.Concurrent;

namespace Oblatix.ManicTime.Shared.Timelines.Locking;

/// <summary>
/// One lock per timeline key, held until the returned object is disposed.
/// </summary>
public class TimelineLockService
{
    /// <summary>
    /// Entries stay for every key ever locked, and the map belongs to the instance, so only callers
    /// sharing one instance exclude each other.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new();

    public async Task<IDisposable> LockTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var semaphore = _locks.GetOrAdd(timelineKey, _ => new SemaphoreSlim(1, 1));
        if (!await semaphore.WaitAsync(timeout, cancellationToken).ConfigureAwait(false))
            throw new TimeoutException("Timeline " + timelineKey + " is locked.");
        return new Releaser(semaphore);
    }

    private sealed class Releaser(SemaphoreSlim semaphore) : IDisposable
    {
        public void Dispose() => semaphore.Release();
    }
}
