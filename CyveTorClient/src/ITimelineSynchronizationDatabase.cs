/*
 * Declares the read operations that local and remote synchronization databases share: a timeline's
 * state by key, and public changes after a given change id, capped by a count.
 */
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;
using Shared.Storage.Timelines.ChangeLogs;

namespace CyveTor.Client
{
    public interface ITimelineSynchronizationDatabase
    {
        Task<TimelineSynchronizationState> GetTimelineStateAsync(string timelineKey, CancellationToken cancellationToken);
        Task<TimelineSynchroniationChanges> GetNewPublicChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken);
    }
}
