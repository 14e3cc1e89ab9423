// Stand-in for the company library Core.Locking: an in-process lock per key instead of a distributed lock.
using System.Collections.Concurrent;

namespace Core.Locking;

public interface ILockManager
{
    Task<IDisposable> TryAcquire(string key, CancellationToken cancellationToken = default);
}

public sealed class LockManager : ILockManager
{
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new();

    public async Task<IDisposable> TryAcquire(string key, CancellationToken cancellationToken = default)
    {
        var semaphore = _locks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        await semaphore.WaitAsync(cancellationToken);
        return new Releaser(semaphore);
    }

    private sealed class Releaser(SemaphoreSlim semaphore) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
                semaphore.Release();
        }
    }
}
