/*
 * Async locking per key. LockAsync finds or creates a one-slot semaphore for the key inside a
 * dictionary lock, counts the caller as a user, awaits the semaphore and returns a disposable that
 * releases it. Leave runs on release or on a failed wait; it lowers the count and, with auto
 * release on, removes the entry once the last user leaves. Forget is separate and logs a faulted
 * task's exception.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Logging;

namespace Oblatix.CyveTor.Shared.AsyncHelpers
{
    /// <summary>
    /// An async lock per key: one holder of a key at a time, others wait. With auto release, a key's
    /// lock is dropped once nobody holds or waits for it.
    /// </summary>
    public class AsyncLockWithKey
    {
        private readonly bool _defaultAutoRelease;
        private readonly Dictionary<string, (SemaphoreSlim Semaphore, int Users)> _locks = new Dictionary<string, (SemaphoreSlim, int)>();

        public AsyncLockWithKey(bool defaultAutoRelease) => _defaultAutoRelease = defaultAutoRelease;

        public async Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken)
        {
            SemaphoreSlim semaphore;
            lock (_locks)
            {
                semaphore = _locks.TryGetValue(key, out var entry) ? entry.Semaphore : new SemaphoreSlim(1, 1);
                // For a new key, entry is the default tuple, so Users is 0 and becomes 1.
                _locks[key] = (semaphore, entry.Users + 1);
            }

            try
            {
                await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // A cancelled wait still undoes the count taken above; without this the entry
                // would never reach the point where it is removed.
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
                if (entry.Users == 1 && _defaultAutoRelease)
                {
                    _locks.Remove(key);
                }
                else
                {
                    // Without auto release the entry stays, even at count 0, and later callers
                    // reuse its semaphore.
                    _locks[key] = (entry.Semaphore, entry.Users - 1);
                }
            }
        }

        private sealed class Releaser : IDisposable
        {
            private Action? _release;

            public Releaser(Action release) => _release = release;

            /// <summary>
            /// Exchange lets only the first Dispose run the release, so calling Dispose twice never
            /// releases the semaphore twice.
            /// </summary>
            public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
        }
    }

    public static class TaskExtensions
    {
        /// <summary>Lets the task run on unawaited; its failure is logged.</summary>
        public static void Forget(this Task task) =>
            task.ContinueWith(t => ApplicationLog.WriteError(t.Exception!), TaskContinuationOptions.OnlyOnFaulted);
    }
}
