/*
 * Stands in for the device-side services the synchronization code is given. Timelines live in
 * Store under their TimelineKey, and device info carries the EnvironmentId passed to the
 * constructor. Every settings read returns the type's default. Each method and the Timelines
 * getter first raise Calls, so a test can tell whether anything was asked.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DeviceInformation;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Caching;
using Shared.Storage.Timelines.Diagnostics;

namespace CyveTor.Tests
{
    /// <summary>The caller's part, as a device hands it in: its timelines in memory, its device info, its settings. Counts what is asked of it.</summary>
    internal class FakeDevice : ITimelineService, ITimelineCache, IDeviceInfoReader, IGlobalAppSettingsSnapshot
    {
        public readonly ConcurrentDictionary<string, Timeline> Store = new ConcurrentDictionary<string, Timeline>();
        public readonly string EnvironmentId;
        public readonly TimelineEnvironmentDatabase Environments = new TimelineEnvironmentDatabase(ClientTests.NewDocumentDatabase());
        /// <summary>
        /// Raised with Interlocked because calls may come from several threads at once; tests read
        /// it to see that nothing was asked.
        /// </summary>
        public int Calls;

        public FakeDevice(string environmentId) => EnvironmentId = environmentId;

        public Timeline[] Timelines
        {
            get
            {
                Interlocked.Increment(ref Calls);
                return Store.Values.ToArray();
            }
        }

        public Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref Calls);
            return Task.FromResult(Store.TryGetValue(timelineKey, out var timeline) ? timeline : null);
        }

        public Task SaveTimelineAsync(Timeline timeline, CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref Calls);
            // Saving replaces any timeline under the same key.
            Store[timeline.TimelineKey] = timeline;
            return Task.CompletedTask;
        }

        public Task DeleteTimelineAsync(string timelineKey, CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref Calls);
            // Deleting a key that is absent does nothing.
            Store.TryRemove(timelineKey, out _);
            return Task.CompletedTask;
        }

        public Task<DeviceInfo> GetDeviceInfoAsync(CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref Calls);
            return Task.FromResult(new DeviceInfo(EnvironmentId));
        }

        public T Get<T>(string key)
        {
            Interlocked.Increment(ref Calls);
            // Gives null for reference types and zero or false for value types, whatever the key.
            return default!;
        }
    }
}
