/*
 * Checks client parts against their expected behaviour: stored SSL certificate exceptions that
 * refuse stale saves, the tag combination list cache, server synchronization without a licence,
 * authentication error messages, and the change log rules of a local timeline replica.
 * NewDocumentDatabase gives each use its own temp file, so no test sees another's data. Factory
 * builds TimelineSynchronizationFactory with one FakeDevice filling several of its roles. The
 * device's Store and Calls therefore show everything the synchronization code did through those
 * roles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Client;
using CyveTor.Client.Licensing;
using CyveTor.Client.Storage.ServerCommunication;
using CyveTor.Client.Storage.SslCertificates;
using CyveTor.Client.Storage.Synchronization;
using CyveTor.Client.Synchronization;
using CyveTor.Client.TagCombinations;
using CyveTor.Storage;
using Newtonsoft.Json;
using Oblatix.CyveTor.Shared.SystemInformation;
using Shared.Storage.Caching;
using Shared.Storage.DocumentDb;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Shared.Storage.Timelines.Diagnostics;
using Xunit;

namespace CyveTor.Tests
{
    public class ClientTests
    {
        private static readonly CancellationToken Ct = CancellationToken.None;

        /// <summary>
        /// A new random file name per call keeps the databases apart; the files stay in the temp
        /// folder after the test.
        /// </summary>
        internal static DocumentDatabase NewDocumentDatabase() => new DocumentDatabase(Path.Combine(Path.GetTempPath(), $"client-{Guid.NewGuid():N}.db"));

        /// <summary>The factory as the client joins it, over the caller's parts.</summary>
        internal static TimelineSynchronizationFactory Factory(FakeDevice device, IServerTimelineSynchronizationErrorHandler? errorHandler = null) =>
            new TimelineSynchronizationFactory(device, new TimelineLockService(), device, device, new ServerHttpClientFactory(), device.Environments, device, errorHandler);

        [Fact]
        public async Task SslCertificateExceptionsAreSavedAndStaleSavesRefused()
        {
            var database = new SslCertificateExceptionDatabase(NewDocumentDatabase());
            // The returned copy carries the stored timestamp, and reading the thumbprint back must
            // give that same timestamp.
            var saved = await database.SaveAsync(new SslCertificateException("AB12", null, DateTime.UtcNow), Ct);

            var read = await database.GetAsync("AB12", Ct);
            Assert.Equal(("AB12", saved.Timestamp), (read.CertificateThumbprint, read.Timestamp));
            Assert.Null(await database.GetAsync("CD34", Ct));

            // The copy just read matches what is stored, so saving it is accepted and the sequence
            // goes up by one, say from n to n + 1.
            var savedAgain = await database.SaveAsync(read, Ct);
            Assert.Equal(saved.Timestamp.Sequence + 1, savedAgain.Timestamp.Sequence);
            Assert.Equal(savedAgain.Timestamp, (await database.GetAsync("AB12", Ct)).Timestamp);
            // read still holds sequence n, now behind the stored n + 1, so the same save is
            // refused.
            await Assert.ThrowsAsync<InvalidOperationException>(() => database.SaveAsync(read, Ct));
        }

        /// <summary>
        /// This store hands out Lists as they are at each call and counts reads, so the test can
        /// tell when the cache went to the store. Any other call throws and fails the test.
        /// </summary>
        private class TagCombinationListDatabase : ITagCombinationListDatabase
        {
            public TagCombinationList[] Lists = Array.Empty<TagCombinationList>();
            public int Reads;

            public Task<TagCombinationList[]> GetAllTagCombinationListsAsync(CancellationToken cancellationToken)
            {
                Reads++;
                return Task.FromResult(Lists);
            }

            public Task<TagCombinationList> GetTagCombinationListAsync(int tagCombinationListId, CancellationToken cancellationToken) => throw new NotSupportedException();
            public Task<TagCombinationList> SaveTagCombinationListAsync(TagCombinationList tagCombinationList, CancellationToken cancellationToken) => throw new NotSupportedException();
            public Task DeleteTagCombinationListAsync(int tagCombinationListId, CancellationToken cancellationToken) => throw new NotSupportedException();
        }

        /// <summary>
        /// Builds one list holding a single combination of tag a; timestamp becomes the
        /// Timestamp.Sequence the asserts read back.
        /// </summary>
        private static TagCombinationList List(int id, int timestamp) => new TagCombinationList(id, new[] { new TagCombination(new[] { "a" }, null) }, new RandomSequence(timestamp, 0));

        [Fact]
        public async Task TagCombinationCacheRefreshesWhenStaleAndKeepsTheNewestValue()
        {
            var database = new TagCombinationListDatabase { Lists = new[] { List(1, 1), List(2, 1) } };
            var saved = new Subject<TagCombinationListSaved>();
            var updates = new List<CachedValueUpdated<int, TagCombinationList>>();
            // Updates are gathered under a lock and awaited further down, as they can arrive apart
            // from the calls that cause them.
            using var cache = new TagCombinationListCache(database, saved, Observer.Create<CachedValueUpdated<int, TagCombinationList>>(u => { lock (updates) updates.Add(u); }));

            // The first refresh has nothing cached and reads lists 1 and 2 from the store. The
            // second, within the minute, is served from the cache, so Reads stays 1.
            Assert.Equal(new[] { 1, 2 }, (await cache.RefreshCacheIfStaleAsync(TimeSpan.FromMinutes(1), Ct)).Select(l => l.TagCombinationListId).OrderBy(i => i));
            await cache.RefreshCacheIfStaleAsync(TimeSpan.FromMinutes(1), Ct);
            Assert.Equal(1, database.Reads);

            // Of these events, list 1 at sequence 3 is taken and list 1 at sequence 2, being
            // older, is kept out. The null list removes list 2, leaving only sequence 3.
            saved.OnNext(new TagCombinationListSaved(1, List(1, 3)));
            saved.OnNext(new TagCombinationListSaved(1, List(1, 2)));
            saved.OnNext(new TagCombinationListSaved(2, null));
            Assert.Equal(new[] { 3 }, cache.TagCombinationLists.Select(l => l.Timestamp!.Sequence));

            // Stale: read again; the store's older value does not replace the newer one, and a removed list stays removed.
            database.Lists = new[] { List(1, 1) };
            // TimeSpan.Zero makes the cache count as stale, so the store is read a second time.
            await cache.RefreshCacheIfStaleAsync(TimeSpan.Zero, Ct);
            Assert.Equal(2, database.Reads);
            Assert.Equal(new[] { 3 }, cache.TagCombinationLists.Select(l => l.Timestamp!.Sequence));

            // Waits up to 100 rounds of 20 ms, about two seconds, for the four updates.
            for (var i = 0; i < 100 && updates.Count < 4; i++) await Task.Delay(20);
            // The sorted expected updates are 1:1 and 2:1 from the first load, 1:3 from the save,
            // and 2: for the removal, whose NewValue is null. The sequence 2 save and the second
            // load add none.
            lock (updates) Assert.Equal(new[] { "1:1", "1:3", "2:", "2:1" }, updates.Select(u => $"{u.Key}:{u.NewValue?.Timestamp?.Sequence}").OrderBy(u => u));

            var dto = JsonConvert.DeserializeObject<TagCombinationDto>(JsonConvert.SerializeObject(TagCombinationDto.CreateDto(new TagCombination(new[] { "x", "y" }, "n"))))!;
            Assert.Equal(new[] { "x", "y" }, dto.CreateTagCombination().Tags);
            Assert.Equal("n", dto.CreateTagCombination().Notes);
            Assert.Null(TagCombinationDto.CreateDto(null));
        }

        [Fact]
        public async Task WithoutLicenceKeyServerSynchronizationStartsNothing()
        {
            var device = new FakeDevice("device-a");
            var service = new ServerSynchronizationService(Factory(device), new TimelineSynchronizationService());
            var events = new List<TimelineSynchronizationStatusChanged>();
            using var subscription = service.Observe().Subscribe(events.Add);
            // One server with a Tags timeline homed on the server, so there is something to
            // synchronize.
            var server = new SettingsServer
            {
                Id = "server", Url = "http://127.0.0.1:9", ServerType = SettingsServerType.NewServer,
                Timelines = new[] { new SettingsServerTimeline { SchemaName = "Tags", Home = TimelineHome.Server } },
            };

            await service.SynchronizeAsync(() => server);
            await service.WaitForSynchronizationToCompleteAsync(Ct);
            // This extra wait lets work that started late still show in events or Calls before the
            // asserts.
            await Task.Delay(200);

            // The licence here lacks full features, so no status event is raised and the device is
            // never touched; Calls counts every FakeDevice call.
            Assert.False(License.Current.SupportsAllFeatures());
            Assert.Empty(events);
            Assert.Equal(0, device.Calls);
        }

        [Fact]
        public void AuthenticationExceptionSaysWhatWasRefused()
        {
            // An OAuth result with bad credentials gives only the short message, while the Basic
            // one on the next line adds the Domain/Username hint.
            Assert.Equal("Invalid username or password.", CyveTorAuthenticationException.Create(new OAuthHttpAuthenticationResult(HttpAuthenticationStatus.InvalidCredentials, "Bearer", null)).Message);
            Assert.Equal("Invalid username or password.\nPlease make sure username follows format 'Domain/Username'.", CyveTorAuthenticationException.Create(new HttpAuthenticationResult(HttpAuthenticationStatus.InvalidCredentials, "Basic")).Message);
            // An unsupported method names the scheme given in the result, here Negotiate, and
            // keeps that status.
            var unsupported = CyveTorAuthenticationException.Create(new HttpAuthenticationResult(HttpAuthenticationStatus.UnsupportedAuthenticationMethod, "Negotiate"));
            Assert.Equal(("Unsupported authentication method, should use 'Negotiate' instead.", HttpAuthenticationStatus.UnsupportedAuthenticationMethod), (unsupported.Message, unsupported.AuthenticationStatus));
            Assert.Equal(HttpAuthenticationStatus.Success, CyveTorAuthenticationException.Create(new HttpAuthenticationResult(HttpAuthenticationStatus.Success, null)).AuthenticationStatus);
        }

        [Fact]
        public async Task LocalTimelineKeepsItsChangeLogRules()
        {
            var device = new FakeDevice("device-a");
            var local = Factory(device).CreateLocal(new SettingsServerTimeline { SchemaName = "Tags", Home = TimelineHome.Server });
            // A replica of a server-homed timeline is not master, takes the given home environment
            // and has no public change yet.
            var state = await local.CreateTimelineReplicaAsync("tl", "Tags", new ChangeLogSchemaType("Tags"), new SystemEnvironment("server-env"), null, Ct);
            Assert.Equal((false, "server-env", null), (state.IsMaster, state.HomeEnvironment.EnvironmentId, state.LastPublicChangeId));

            var remoteChanges = new[] { new Change(new RandomSequence(1, 11), "r1"), new Change(new RandomSequence(2, 12), "r2") };
            // The two remote changes, sequences 1 and 2, become public from an empty start, as no
            // last public id is given.
            await local.AddPublicChangesAsync("tl", null, remoteChanges, 2, Ct);
            device.Store["tl"].PrivateChanges.AddRange(new[] { new Change(null, "p1"), new Change(null, "p2"), new Change(null, "p3") });

            // Preparing after r2 (sequence 2) and asking for 2 numbers the first two private
            // changes 3 and 4, continuing from r2. All three still count as private afterwards.
            var prepared = await local.PrepareAndGetPrivateChangesAsync("tl", remoteChanges[1].ChangeId, 2, Ct);
            Assert.Equal(new[] { 3, 4 }, prepared.Select(c => c.ChangeId!.Sequence));
            Assert.Equal(3, (await local.GetTimelineStateAsync("tl", Ct)).PrivateChangeCount);
            // Adding with r1 as the base is refused, since r1 is no longer the last public change.
            await Assert.ThrowsAsync<TimelineSynchronizationException>(() => local.AddPublicChangesAsync("tl", remoteChanges[0].ChangeId, prepared, 4, Ct));

            // With the right base r2 the prepared changes become public, so the last public id is
            // sequence 4 and only p3 stays private.
            state = await local.AddPublicChangesAsync("tl", remoteChanges[1].ChangeId, prepared, 4, Ct);
            Assert.Equal((prepared[1].ChangeId, 1), (state.LastPublicChangeId, state.PrivateChangeCount));
            Assert.Equal(new[] { "p1", "p2" }, (await local.GetNewPublicChangesAsync("tl", remoteChanges[1].ChangeId, 10, Ct)).Changes.Select(c => c.Data));
            // Starting from no id with a limit of 1 gives only the first change, r1.
            Assert.Equal(new[] { "r1" }, (await local.GetNewPublicChangesAsync("tl", null, 1, Ct)).Changes.Select(c => c.Data));
            // An id with r2's sequence 2 but another second value, 99 instead of 12, is not found
            // and gives null rather than an empty result.
            Assert.Null(await local.GetNewPublicChangesAsync("tl", new RandomSequence(2, 99), 10, Ct));
        }
    }
}
