/*
 * Declares the device-side half of timeline synchronization. It extends the shared read operations
 * with calls to create a replica, delete a timeline, hand out private changes, take in public
 * changes and record the last master change sequence.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.SystemInformation;
using CyveTor.Storage;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace CyveTor.Client
{
    public interface ILocalTimelineSynchronizationDatabase : ITimelineSynchronizationDatabase
    {
        /// <summary>
        /// ServerTimelineSynchronizationStateHandler fills this from the remote state: its key,
        /// name, schema and home environment, plus the sequence of its last public change, which is
        /// null when the remote state has no last public change id.
        /// </summary>
        Task<TimelineSynchronizationState> CreateTimelineReplicaAsync(
            string timelineKey,
            string name,
            ChangeLogSchemaType schemaType,
            SystemEnvironment homeEnvironment,
            int? lastMasterChangeSequence,
            CancellationToken cancellationToken);

        /// <summary>
        /// Unlike the remote counterpart, deletion takes a reason string. The state handler passes
        /// "Timeline key changed" or an exception message.
        /// </summary>
        Task DeleteTimelineAsync(string timelineKey, string reason, CancellationToken cancellationToken);

        Task<Change[]> PrepareAndGetPrivateChangesAsync(string timelineKey, RandomSequence expectedLastChangeId, int maxChangeCount, CancellationToken cancellationToken);

        Task<TimelineSynchronizationState> AddPublicChangesAsync(
            string timelineKey,
            RandomSequence expectedLastChangeId,
            Change[] changes,
            int? lastMasterChangeSequence,
            CancellationToken cancellationToken);

        Task UpdateLastMasterChangeSequenceAsync(string timelineKey, int? lastMasterChangeSequence, CancellationToken cancellationToken);
    }
}
