/*
 * Runs synchronization scenarios end to end against an HTTP server that ServerStandIn.Build starts
 * in process on a loopback port with one user. Each test drives
 * TimelineSynchronizationService.SynchronizeAsync through SyncAsync, using remote, local and
 * handler parts that ClientTests.Factory builds for a FakeDevice. Between runs, tests add private
 * changes to the device's only timeline. They then check the device store, the server's public
 * changes read through Remote, or what RecordingRemote logged. MaxChangeIdFilter caps an upload,
 * and ErrorHandler logs the keys it is given and can delete a replica.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Client;
using CyveTor.Client.Storage.ServerCommunication;
using CyveTor.Client.Storage.Synchronization;
using CyveTor.Client.Synchronization;
using CyveTor.Storage;
using Microsoft.AspNetCore.Builder;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Xunit;

namespace CyveTor.Tests
{
    /// <summary>Synchronization through the parts the factory makes, against the server stand-in run in process.</summary>
    public class SynchronizationTests : IAsyncLifetime
    {
        /// <summary>
        /// Every call in these tests uses a token that is never cancelled.
        /// </summary>
        private static readonly CancellationToken Ct = CancellationToken.None;
        /// <summary>
        /// Schema type for timelines a test creates itself, both in a device store and on the
        /// server.
        /// </summary>
        private static readonly ChangeLogSchemaType Tags = new ChangeLogSchemaType("Tags");
        /// <summary>
        /// xUnit makes a new instance per test and calls InitializeAsync before the test, so each
        /// test gets its own server and settings.
        /// </summary>
        private WebApplication _serverApp = null!;
        /// <summary>
        /// Remote and SyncAsync read these settings on every call, so a change such as a new
        /// password affects every later call in the same test.
        /// </summary>
        private SettingsServer _server = null!;

        public async Task InitializeAsync()
        {
            // Port 0 lets the OS pick a free port, so the real address is read back from Urls
            // after StartAsync. The --user pair is the one account the credentials below must
            // match.
            _serverApp = ServerStandIn.Build(new[] { "--urls", "http://127.0.0.1:0", "--user", "ann:secret" });
            await _serverApp.StartAsync();
            // Holds a single timeline whose home is the server; SyncAsync and Remote use
            // Timelines[0] unless told otherwise.
            _server = new SettingsServer
            {
                Id = "server", Url = _serverApp.Urls.Single(), Username = "ann", Password = "secret", ServerType = SettingsServerType.NewServer,
                Timelines = new[] { new SettingsServerTimeline { SchemaName = "Tags", Home = TimelineHome.Server } },
            };
        }

        /// <summary>
        /// Stops the in-process server after each test.
        /// </summary>
        public async Task DisposeAsync() => await _serverApp.DisposeAsync();

        /// <summary>Records what is sent to the real remote.</summary>
        private class RecordingRemote : IRemoteTimelineSynchronizationDatabase
        {
            private readonly IRemoteTimelineSynchronizationDatabase _remote;
            /// <summary>
            /// Logs one entry per AddPublicChangesAsync call: the Data of each change in the batch,
            /// in order, and the lock key sent with it.
            /// </summary>
            public readonly List<(string[] Data, string LockKey)> Added = new List<(string[], string)>();
            public readonly List<string> Unlocked = new List<string>();

            public RecordingRemote(IRemoteTimelineSynchronizationDatabase remote) => _remote = remote;

            /// <summary>
            /// Reads and the other calls pass straight through and are not logged, so reading
            /// through the recorder leaves Added unchanged.
            /// </summary>
            public Task<TimelineSynchronizationState> GetTimelineStateAsync(string timelineKey, CancellationToken ct) => _remote.GetTimelineStateAsync(timelineKey, ct);
            public Task<TimelineSynchroniationChanges> GetNewPublicChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount, CancellationToken ct) => _remote.GetNewPublicChangesAsync(timelineKey, afterChangeId, maxChangeCount, ct);
            public Task<TimelineSynchronizationState> GetServerTimelineStateAsync(string schemaName, CancellationToken ct) => _remote.GetServerTimelineStateAsync(schemaName, ct);
            public Task<TimelineSynchronizationState> CreateTimelineMasterAsync(string timelineKey, string name, ChangeLogSchemaType schemaType, bool isReadOnly, bool overwriteIfExists, CancellationToken ct) => _remote.CreateTimelineMasterAsync(timelineKey, name, schemaType, isReadOnly, overwriteIfExists, ct);
            public Task DeleteTimelineAsync(string timelineKey, CancellationToken ct) => _remote.DeleteTimelineAsync(timelineKey, ct);

            public Task<TimelineSynchronizationState> AddPublicChangesAsync(string timelineKey, ChangeLogSchemaType schemaType, string expectedEnvironmentId, RandomSequence expectedLastChangeId, Change[] changes, string lockKey, CancellationToken ct)
            {
                // Logged before forwarding, so a batch the server rejects still appears here.
                Added.Add((changes.Select(c => c.Data).ToArray(), lockKey));
                return _remote.AddPublicChangesAsync(timelineKey, schemaType, expectedEnvironmentId, expectedLastChangeId, changes, lockKey, ct);
            }

            public Task UnlockPublicIfLockedAsync(string timelineKey, string lockKey, CancellationToken ct)
            {
                // Logged before forwarding, whatever the server does with the key.
                Unlocked.Add(lockKey);
                return _remote.UnlockPublicIfLockedAsync(timelineKey, lockKey, ct);
            }
        }

        private class MaxChangeIdFilter : ITimelineSynchronizerMaxChangeIdFilterProvider
        {
            /// <summary>
            /// Returns the ChangeId of the first change whose Data is "p2". In
            /// MaxChangeIdFilterStopsAtItsId, p1 and p2 go up and p3 stays private. When nothing
            /// matches, the result is null, and stop is always false.
            /// </summary>
            public RandomSequence GetMaxChangeId(Change[] changes, out bool stop)
            {
                stop = false;
                return changes.FirstOrDefault(c => c.Data == "p2")?.ChangeId!;
            }
        }

        private class ErrorHandler : IServerTimelineSynchronizationErrorHandler
        {
            public readonly List<string> TimelineKeys = new List<string>();
            /// <summary>Set: the handler deletes the device's timeline, and the sync goes on.</summary>
            public FakeDevice? DeletesFrom;

            /// <summary>
            /// Logs the key, removes that timeline from DeletesFrom's store when a device is set,
            /// and returns a null TimeSpan?.
            /// </summary>
            public Task<TimeSpan?> HandleAsync(string timelineKey, CancellationToken cancellationToken)
            {
                TimelineKeys.Add(timelineKey);
                DeletesFrom?.Store.TryRemove(timelineKey, out _);
                return Task.FromResult<TimeSpan?>(null);
            }
        }

        /// <summary>
        /// Builds a remote for the default server timeline, so a test can read or change the server
        /// outside a sync.
        /// </summary>
        private IRemoteTimelineSynchronizationDatabase Remote(FakeDevice device) => ClientTests.Factory(device).CreateRemote(_server, _server.Timelines![0]);

        /// <summary>One synchronization, started as the service starts it, with the factory's parts.</summary>
        private async Task<List<int>> SyncAsync(
            FakeDevice device,
            SettingsServerTimeline? timeline = null,
            TimelineSynchronizationDirection direction = TimelineSynchronizationDirection.Both,
            int maxBatchSize = 1000,
            bool enableRemoteLocking = false,
            ITimelineSynchronizerMaxChangeIdFilterProvider? filter = null,
            RecordingRemote? recorder = null,
            ErrorHandler? errorHandler = null)
        {
            // Defaults to the server-home timeline set up in InitializeAsync.
            timeline ??= _server.Timelines![0];
            var factory = ClientTests.Factory(device, errorHandler);
            var progress = new List<int>();
            // The predicate after the filter returns true when there is no handler, when the
            // handler deletes a replica, or while it has handled no key yet. A plain ErrorHandler
            // therefore makes it false after its first call. Progress values are kept in the order
            // reported.
            await new TimelineSynchronizationService().SynchronizeAsync(
                recorder ?? factory.CreateRemote(_server, timeline), factory.CreateLocal(timeline), factory.CreateHandler(_server, timeline),
                direction, maxBatchSize, enableRemoteLocking, filter, () => errorHandler == null || errorHandler.DeletesFrom != null || errorHandler.TimelineKeys.Count == 0, progress.Add, Ct);
            return progress;
        }

        private static Timeline AddPrivateChanges(FakeDevice device, params string[] data)
        {
            // Single throws unless the device holds exactly one timeline, so callers first sync or
            // store one by hand.
            var timeline = device.Store.Values.Single();
            // New private changes carry a null ChangeId; the id tests only compare ids after the
            // changes are public.
            timeline.PrivateChanges.AddRange(data.Select(d => new Change(null, d)));
            return timeline;
        }

        [Fact]
        public async Task SignsInAndRefusesAWrongPassword()
        {
            // Correct credentials yield a client with a Bearer authorization header.
            using var client = await new ServerHttpClientFactory().CreateAsync(_server.Url, _server.Credentials, null, Ct);
            Assert.Equal("Bearer", client.DefaultRequestHeaders.Authorization!.Scheme);
            // On a fresh server no Tags timeline exists yet, so the state is null.
            Assert.Null(await Remote(new FakeDevice("a")).GetServerTimelineStateAsync("Tags", Ct));

            // Remote reads _server on each call, so the next remote signs in with the wrong
            // password and is refused.
            _server.Password = "wrong";
            var refused = await Assert.ThrowsAsync<CyveTorAuthenticationException>(() => Remote(new FakeDevice("a")).GetServerTimelineStateAsync("Tags", Ct));
            Assert.Equal(("Invalid username or password.", HttpAuthenticationStatus.InvalidCredentials), (refused.Message, refused.AuthenticationStatus));
        }

        [Fact]
        public async Task ServerTimelineCarriesChangesFromOneDeviceToAnother()
        {
            var deviceA = new FakeDevice("device-a");
            var deviceB = new FakeDevice("device-b");
            // The first sync creates the timeline on the server and on device A, which
            // AddPrivateChanges needs.
            await SyncAsync(deviceA);
            var timelineA = AddPrivateChanges(deviceA, "p1", "p2", "p3");
            // A run with work reports progress 0 and then 100.
            Assert.Equal(new[] { 0, 100 }, await SyncAsync(deviceA));
            Assert.Equal(new[] { 0, 100 }, await SyncAsync(deviceB));

            var timelineB = deviceB.Store.Values.Single();
            Assert.Equal(timelineA.TimelineKey, timelineB.TimelineKey);
            Assert.Equal(new[] { "p1", "p2", "p3" }, timelineB.PublicChanges.Select(c => c.Data));
            // Device B holds the same change ids as device A, and A's private list is emptied once
            // its changes are public.
            Assert.Equal(timelineA.PublicChanges.Select(c => c.ChangeId), timelineB.PublicChanges.Select(c => c.ChangeId));
            Assert.Empty(timelineA.PrivateChanges);
        }

        [Fact]
        public async Task DeviceTimelineGoesUpAndThenOnlyItsNewChanges()
        {
            var device = new FakeDevice("device-a");
            // A device-home timeline stored by hand, with the device as its environment and
            // IsMaster set, so the sync sends its changes up under key "a-tags".
            device.Store["a-tags"] = new Timeline { TimelineKey = "a-tags", Name = "Tags", SchemaType = Tags, EnvironmentId = "device-a", IsMaster = true };
            AddPrivateChanges(device, "p1", "p2");
            var deviceTimeline = new SettingsServerTimeline { SchemaName = "Tags", Home = TimelineHome.Device };
            var recorder = new RecordingRemote(Remote(device));

            await SyncAsync(device, deviceTimeline, recorder: recorder);
            AddPrivateChanges(device, "p3");
            await SyncAsync(device, deviceTimeline, recorder: recorder);

            // The first run sends both pending changes as one batch, and the second run sends only
            // p3, so nothing already sent goes up again.
            Assert.Equal(new[] { "p1,p2", "p3" }, recorder.Added.Select(a => string.Join(",", a.Data)));
            // The server then holds all three changes in order under the device's key.
            Assert.Equal(new[] { "p1", "p2", "p3" }, (await recorder.GetNewPublicChangesAsync("a-tags", null, 10, Ct)).Changes.Select(c => c.Data));
        }

        [Fact]
        public async Task MaxChangeIdFilterStopsAtItsId()
        {
            var device = new FakeDevice("device-a");
            await SyncAsync(device);
            var timeline = AddPrivateChanges(device, "p1", "p2", "p3");
            await SyncAsync(device, filter: new MaxChangeIdFilter());

            Assert.Equal(new[] { "p1", "p2" }, (await Remote(device).GetNewPublicChangesAsync(timeline.TimelineKey, null, 10, Ct)).Changes.Select(c => c.Data));
            Assert.Equal(new[] { "p3" }, timeline.PrivateChanges.Select(c => c.Data));
        }

        [Fact]
        public async Task FullBatchTakesTheRemoteLockAndReleasesIt()
        {
            var device = new FakeDevice("device-a");
            await SyncAsync(device);
            var timeline = AddPrivateChanges(device, "p1", "p2", "p3");
            var recorder = new RecordingRemote(Remote(device));
            // With batch size 2, the three changes go up in two batches, p1,p2 and then p3. Both
            // batches carry the same lock key, which is unlocked once.
            await SyncAsync(device, maxBatchSize: 2, enableRemoteLocking: true, recorder: recorder);

            var lockKey = recorder.Added[0].LockKey;
            Assert.NotNull(lockKey);
            Assert.Equal(new[] { ("p1,p2", lockKey), ("p3", lockKey) }, recorder.Added.Select(a => (string.Join(",", a.Data), a.LockKey)));
            Assert.Equal(new[] { lockKey }, recorder.Unlocked);

            // Released: a change without the key is taken.
            AddPrivateChanges(device, "p4");
            // This run has locking off, so its batch carries no lock key.
            await SyncAsync(device);
            // 4 is p1 to p3 from the locked run plus p4, so the lock did not block the later
            // batch.
            Assert.Equal(4, (await Remote(device).GetNewPublicChangesAsync(timeline.TimelineKey, null, 10, Ct)).Changes.Length);
        }

        [Fact]
        public async Task ChangedServerTimelineKeyReplacesTheReplica()
        {
            var device = new FakeDevice("device-a");
            var handled = new FakeDevice("device-c");
            // Both device-a and device-c end up with the timeline holding p1 under oldKey.
            await SyncAsync(device);
            var oldKey = AddPrivateChanges(device, "p1").TimelineKey;
            await SyncAsync(device);
            await SyncAsync(handled);

            // After the delete, device-b's first sync creates a new Tags timeline under a
            // different key, and q1 is added there.
            await Remote(device).DeleteTimelineAsync(oldKey, Ct);
            var other = new FakeDevice("device-b");
            await SyncAsync(other);
            AddPrivateChanges(other, "q1");
            await SyncAsync(other);

            // device-a finds a new key for the schema and its replica is replaced: only q1
            // remains, and p1 is gone.
            await SyncAsync(device);
            var replica = device.Store.Values.Single();
            Assert.NotEqual(oldKey, replica.TimelineKey);
            Assert.Equal(new[] { "q1" }, replica.PublicChanges.Select(c => c.Data));

            // With an error handler the states are read again after it, not paired with the old timeline.
            var errorHandler = new ErrorHandler { DeletesFrom = handled };
            // The handler gets oldKey, deletes device-c's old replica, and the same sync then
            // pulls the new timeline with q1.
            await SyncAsync(handled, errorHandler: errorHandler);
            Assert.Equal(new[] { oldKey }, errorHandler.TimelineKeys);
            Assert.Equal(new[] { "q1" }, handled.Store.Values.Single().PublicChanges.Select(c => c.Data));
        }

        [Fact]
        public async Task ChangedHomeEnvironmentDeletesTheReplicaAndStartsAgain()
        {
            var device = new FakeDevice("device-a");
            await SyncAsync(device);
            var key = AddPrivateChanges(device, "p1").TimelineKey;
            await SyncAsync(device);
            // The home environment the device recorded, compared below with the one the server
            // assigns on recreation.
            var before = await device.Environments.GetHomeEnvironmentAsync(key, Ct);

            // With overwriteIfExists true, the timeline is recreated under the same key with a
            // different home environment.
            var recreated = await Remote(device).CreateTimelineMasterAsync(key, "Tags", Tags, false, true, Ct);
            Assert.NotEqual(before!.EnvironmentId, recreated.HomeEnvironment.EnvironmentId);
            // This sync empties the device's public changes and records the server's new home
            // environment.
            await SyncAsync(device);

            var replica = device.Store[key];
            Assert.Empty(replica.PublicChanges);
            Assert.Equal(recreated.HomeEnvironment.EnvironmentId, (await device.Environments.GetHomeEnvironmentAsync(key, Ct))!.EnvironmentId);
        }

        [Fact]
        public async Task LocalToRemoteRefusesARemoteWithMorePublicChanges()
        {
            var deviceA = new FakeDevice("device-a");
            await SyncAsync(deviceA);
            var key = AddPrivateChanges(deviceA, "p1").TimelineKey;
            await SyncAsync(deviceA);

            var deviceB = new FakeDevice("device-b");
            var errorHandler = new ErrorHandler();
            // device-b has no replica yet and only sends, but the server already holds p1. The
            // handler is called once with that key, and the replica under it stays without public
            // changes.
            await SyncAsync(deviceB, direction: TimelineSynchronizationDirection.LocalToRemote, errorHandler: errorHandler);

            Assert.Equal(new[] { key }, errorHandler.TimelineKeys);
            Assert.Empty(deviceB.Store[key].PublicChanges);
        }
    }
}
