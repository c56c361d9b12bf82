/*
 * Keeps the device's side of a timeline's change log for synchronization. Public changes are those
 * already in the log; private changes are pending and get their ids only when
 * PrepareAndGetPrivateChangesAsync numbers them after the last public change.
 * AddPublicChangesAsync then appends accepted changes and drops the matching private ones. Every
 * write reads, changes and saves the timeline inside a per-key lock. Those two methods first check
 * that the last public change is the one the caller expects, throwing
 * TimelineSynchronizationException otherwise.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;
using Oblatix.CyveTor.Shared.DeviceInformation;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.SystemInformation;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Shared.Storage.Timelines.Diagnostics;

namespace CyveTor.Client.Storage.Synchronization
{
    /// <summary>
    /// The device's side of synchronization: the change logs of the caller's local timelines. Private
    /// changes are numbered after the last public change and become public once the remote holds them.
    /// </summary>
    public class LocalTimelineSynchronizationDatabase : ILocalTimelineSynchronizationDatabase
    {
        /// <summary>
        /// Holds and saves the timelines themselves; every read here goes through it.
        /// </summary>
        private readonly ITimelineService _timelineService;
        /// <summary>
        /// Its LockAsync result is held, and disposed, around each read-modify-save below.
        /// </summary>
        private readonly TimelineLockService _timelineLockService;
        private readonly IDeviceInfoReader _deviceInfoReader;
        /// <summary>
        /// Records the home environment of replicas; a key with no record counts as the device's
        /// own timeline in CreateStateAsync.
        /// </summary>
        private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;

        public LocalTimelineSynchronizationDatabase(
            ITimelineService timelineService,
            TimelineLockService timelineLockService,
            IDeviceInfoReader deviceInfoReader,
            TimelineEnvironmentDatabase timelineEnvironmentDatabase)
        {
            _timelineService = timelineService;
            _timelineLockService = timelineLockService;
            _deviceInfoReader = deviceInfoReader;
            _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        }

        /// <summary>
        /// A missing timeline gives a null state here instead of an exception, unlike the methods
        /// that write.
        /// </summary>
        public async Task<TimelineSynchronizationState> GetTimelineStateAsync(string timelineKey, CancellationToken cancellationToken)
        {
            var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            return timeline == null ? null : await CreateStateAsync(timeline, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>The public changes after <paramref name="afterChangeId"/> (null: from the first); null when that id is not in the log.</summary>
        public async Task<TimelineSynchroniationChanges> GetNewPublicChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken)
        {
            var timeline = await GetExistingTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            // With public ids a, b, c and afterChangeId b, FindIndex gives 1, so start is 2 and
            // only c is returned. A null id starts at 0 and returns from a. An id not in the log
            // makes FindIndex -1, so start is 0, which the check below catches.
            var start = afterChangeId == null ? 0 : timeline.PublicChanges.FindIndex(c => afterChangeId.Equals(c.ChangeId)) + 1;
            if (start == 0 && afterChangeId != null)
            {
                return null;
            }

            // At most maxChangeCount changes, together with the current state, so the caller also
            // learns the last public id and the pending count.
            return new TimelineSynchroniationChanges(
                timeline.PublicChanges.Skip(start).Take(maxChangeCount).ToArray(),
                await CreateStateAsync(timeline, cancellationToken).ConfigureAwait(false));
        }

        /// <summary>
        /// Makes the timeline a replica of a master homed in <paramref name="homeEnvironment"/>: a new
        /// timeline, or the device's own one, which keeps its changes.
        /// </summary>
        public async Task<TimelineSynchronizationState> CreateTimelineReplicaAsync(
            string timelineKey,
            string name,
            ChangeLogSchemaType schemaType,
            SystemEnvironment homeEnvironment,
            int? lastMasterChangeSequence,
            CancellationToken cancellationToken)
        {
            using (await _timelineLockService.LockAsync(timelineKey, cancellationToken).ConfigureAwait(false))
            {
                // An existing timeline is reused with its public and private changes; only a new
                // one takes its environment id from the home environment.
                var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false)
                    ?? new Timeline { TimelineKey = timelineKey, Name = name, SchemaType = schemaType, EnvironmentId = homeEnvironment.EnvironmentId };
                timeline.IsMaster = false;
                timeline.LastMasterChangeSequence = lastMasterChangeSequence;
                // The home is recorded before the save, and CreateStateAsync reads it back, so the
                // returned state already names this home.
                await _timelineEnvironmentDatabase.SetHomeEnvironmentAsync(timelineKey, homeEnvironment, cancellationToken).ConfigureAwait(false);
                await _timelineService.SaveTimelineAsync(timeline, cancellationToken).ConfigureAwait(false);
                return await CreateStateAsync(timeline, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task DeleteTimelineAsync(string timelineKey, string reason, CancellationToken cancellationToken)
        {
            using (await _timelineLockService.LockAsync(timelineKey, cancellationToken).ConfigureAwait(false))
            {
                // The reason goes only to the application log.
                ApplicationLog.WriteInfo($"Deleting local timeline '{timelineKey}': {reason}");
                await _timelineService.DeleteTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>Numbers the private changes after the last public change and returns the first of them.</summary>
        public async Task<Change[]> PrepareAndGetPrivateChangesAsync(string timelineKey, RandomSequence expectedLastChangeId, int maxChangeCount, CancellationToken cancellationToken)
        {
            using (await _timelineLockService.LockAsync(timelineKey, cancellationToken).ConfigureAwait(false))
            {
                var timeline = await GetExistingTimelineAsync(timelineKey, expectedLastChangeId, cancellationToken).ConfigureAwait(false);
                // With no public change yet, numbering starts from RandomSequence(0, 0), so the
                // first private change gets its Next().
                var lastChangeId = expectedLastChangeId ?? new RandomSequence(0, 0);
                // All private changes are renumbered on every call, not only the batch returned:
                // after a last public id x, three pending changes get x.Next(), then the Next() of
                // that, and so on, so their ids follow the checked end of the log.
                timeline.PrivateChanges = timeline.PrivateChanges
                    .Select(c => new Change(lastChangeId = lastChangeId.Next(), c.Data))
                    .ToList();
                // Saved before returning, so the ids handed out are the ones AddPublicChangesAsync
                // later matches against the private list.
                await _timelineService.SaveTimelineAsync(timeline, cancellationToken).ConfigureAwait(false);
                // Only the first maxChangeCount are returned; the rest stay numbered and pending
                // for a later call.
                return timeline.PrivateChanges.Take(maxChangeCount).ToArray();
            }
        }

        /// <summary>Appends public changes; private changes among them are public from now on.</summary>
        public async Task<TimelineSynchronizationState> AddPublicChangesAsync(
            string timelineKey,
            RandomSequence expectedLastChangeId,
            Change[] changes,
            int? lastMasterChangeSequence,
            CancellationToken cancellationToken)
        {
            using (await _timelineLockService.LockAsync(timelineKey, cancellationToken).ConfigureAwait(false))
            {
                var timeline = await GetExistingTimelineAsync(timelineKey, expectedLastChangeId, cancellationToken).ConfigureAwait(false);
                // Changes are appended as given, with their own ids, after the last change checked
                // above.
                timeline.PublicChanges.AddRange(changes);
                // A private change leaves the pending list only when a change with its id was
                // added; the rest stay. Every added change needs a non-null id here.
                timeline.PrivateChanges.RemoveAll(p => changes.Any(c => c.ChangeId!.Equals(p.ChangeId)));
                // Overwritten with the caller's value, null included.
                timeline.LastMasterChangeSequence = lastMasterChangeSequence;
                await _timelineService.SaveTimelineAsync(timeline, cancellationToken).ConfigureAwait(false);
                return await CreateStateAsync(timeline, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task UpdateLastMasterChangeSequenceAsync(string timelineKey, int? lastMasterChangeSequence, CancellationToken cancellationToken)
        {
            using (await _timelineLockService.LockAsync(timelineKey, cancellationToken).ConfigureAwait(false))
            {
                var timeline = await GetExistingTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
                timeline.LastMasterChangeSequence = lastMasterChangeSequence;
                await _timelineService.SaveTimelineAsync(timeline, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// A missing timeline throws LocalTimelineNotFoundException, so callers of this overload
        /// always get a timeline.
        /// </summary>
        private async Task<Timeline> GetExistingTimelineAsync(string timelineKey, CancellationToken cancellationToken) =>
            await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false)
            ?? throw new LocalTimelineNotFoundException();

        /// <summary>The timeline, when its last public change is the one expected.</summary>
        private async Task<Timeline> GetExistingTimelineAsync(string timelineKey, RandomSequence? expectedLastChangeId, CancellationToken cancellationToken)
        {
            var timeline = await GetExistingTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            var lastChangeId = timeline.PublicChanges.LastOrDefault()?.ChangeId;
            // Object.Equals treats two nulls as equal, so an empty log matches a null expected id;
            // any other mismatch throws.
            if (!Equals(lastChangeId, expectedLastChangeId))
            {
                throw new TimelineSynchronizationException($"Local timeline '{timelineKey}' last public change is '{lastChangeId}', not the expected '{expectedLastChangeId}'.");
            }

            return timeline;
        }

        /// <summary>The home environment is the one recorded for a replica, else the device's own for its own timeline.</summary>
        private async Task<TimelineSynchronizationState> CreateStateAsync(Timeline timeline, CancellationToken cancellationToken)
        {
            // With no recorded home, the device's own environment id is used, read from the device
            // info on each call.
            var homeEnvironment = await _timelineEnvironmentDatabase.GetHomeEnvironmentAsync(timeline.TimelineKey, cancellationToken).ConfigureAwait(false)
                ?? new SystemEnvironment((await _deviceInfoReader.GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false)).EnvironmentId);

            // The last public id is null for an empty log, and only the count of private changes
            // is reported, not the changes.
            return new TimelineSynchronizationState(
                timeline.TimelineKey,
                timeline.Name,
                homeEnvironment,
                timeline.SchemaType,
                timeline.PublicChanges.LastOrDefault()?.ChangeId,
                timeline.PrivateChanges.Count,
                null,
                timeline.IsMaster,
                TimelineUpdateProtocol.Changes);
        }
    }
}
