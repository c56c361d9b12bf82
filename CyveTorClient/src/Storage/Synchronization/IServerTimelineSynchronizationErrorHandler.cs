/*
 * Handles a synchronization error for a timeline key and returns an optional delay before the next
 * attempt.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CyveTor.Client.Storage.Synchronization
{
    public interface IServerTimelineSynchronizationErrorHandler
    {
        Task<TimeSpan?> HandleAsync(string timelineKey, CancellationToken cancellationToken);
    }
}
