using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Timelines
{
    public enum TimelineUpdateProtocol
    {
        Changes,
        CheckPointToCheckPoint
    }

    /// <summary>Where a timeline is made: on the device, or on the server.</summary>
    public enum TimelineHome
    {
        Device,
        Server
    }

    /// <summary>A local timeline and its change log: public changes, then private ones not yet published.</summary>
    public class Timeline
    {
        public string TimelineKey { get; set; } = null!;
        public string? Name { get; set; }
        public ChangeLogSchemaType SchemaType { get; set; } = null!;
        /// <summary>The environment the timeline belongs to: the device's own, or the home of the master it replicates.</summary>
        public string EnvironmentId { get; set; } = null!;
        public bool IsMaster { get; set; }
        public List<Change> PublicChanges { get; set; } = new List<Change>();
        public List<Change> PrivateChanges { get; set; } = new List<Change>();
        public int? LastMasterChangeSequence { get; set; }
    }

    /// <summary>The caller's store of local timelines.</summary>
    public interface ITimelineService
    {
        Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);
        Task SaveTimelineAsync(Timeline timeline, CancellationToken cancellationToken);
        Task DeleteTimelineAsync(string timelineKey, CancellationToken cancellationToken);
    }

    /// <summary>One writer of a timeline at a time.</summary>
    public class TimelineLockService
    {
        private readonly AsyncLockWithKey _lock = new AsyncLockWithKey(defaultAutoRelease: true);

        public Task<IDisposable> LockAsync(string timelineKey, CancellationToken cancellationToken) =>
            _lock.LockAsync(timelineKey, cancellationToken);
    }
}
