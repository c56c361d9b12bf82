/*
 * Declares the server-side half of synchronization: reading the server's timeline state by schema
 * name, creating a master timeline, deleting, appending public changes with a lock key and
 * releasing that lock.
 */
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace CyveTor.Client
{
    public interface IRemoteTimelineSynchronizationDatabase : ITimelineSynchronizationDatabase
    {
        /// <summary>
        /// The state handler treats a null result as no timeline on the server and then creates
        /// one.
        /// </summary>
        Task<TimelineSynchronizationState> GetServerTimelineStateAsync(string schemaName, CancellationToken cancellationToken);

        /// <summary>
        /// The state handler calls this with a null key and name and with overwriteIfExists false.
        /// </summary>
        Task<TimelineSynchronizationState> CreateTimelineMasterAsync(
            string timelineKey,
            string name,
            ChangeLogSchemaType schemaType,
            bool isReadOnly,
            bool overwriteIfExists,
            CancellationToken cancellationToken);

        Task DeleteTimelineAsync(string timelineKey, CancellationToken cancellationToken);

        Task<TimelineSynchronizationState> AddPublicChangesAsync(
            string timelineKey,
            ChangeLogSchemaType schemaType,
            string expectedEnvironmentId,
            RandomSequence expectedLastChangeId,
            Change[] changes,
            string publicChangeLogLockKey,
            CancellationToken cancellationToken);

        Task UnlockPublicIfLockedAsync(string timelineKey, string lockKey, CancellationToken cancellationToken);
    }
}
