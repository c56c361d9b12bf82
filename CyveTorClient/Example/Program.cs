// Syncs a server-home timeline between two devices through the server given on the command line:
// device A makes a few private changes and sends them, device B receives them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Client;
using CyveTor.Client.Storage.ServerCommunication;
using CyveTor.Client.Storage.Synchronization;
using CyveTor.Client.Synchronization;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DeviceInformation;
using Shared.Storage.DocumentDb;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Caching;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.Diagnostics;

// Three arguments are needed, in order server URL, username and password; with fewer, usage goes
// to standard error and the exit code is 1.
if (args.Length < 3)
{
    Console.Error.WriteLine("usage: dotnet run --project CyveTorClient/Example -- SERVER_URL USERNAME PASSWORD");
    return 1;
}

// Both devices sync with this same settings object: one NewServer entry whose only timeline
// setting is the Tags schema with its home on the server.
var server = new SettingsServer
{
    Id = "example", Url = args[0], Username = args[1], Password = args[2], ServerType = SettingsServerType.NewServer,
    Timelines = new[] { new SettingsServerTimeline { SchemaName = "Tags", Home = TimelineHome.Server } },
};
// Each device keeps its timelines in memory and has its own temporary document file, so the two
// share only the server.
var deviceA = new Device("device-a");
var deviceB = new Device("device-b");

await SyncAsync(deviceA);
// Single throws unless the first sync left exactly one timeline on device A.
var timelineA = deviceA.Timelines.Single();
// New changes carry a null id; the local database numbers them after the last public change when a
// sync prepares them for sending.
timelineA.PrivateChanges.AddRange(new[] { "tag: Project A 09:00-10:30", "tag: Admin 10:30-11:00", "tag: Project B 11:00-12:15" }.Select(data => new Change(null, data)));
Console.WriteLine($"Device A: {timelineA.PrivateChanges.Count} private changes made");
await SyncAsync(deviceA);
await SyncAsync(deviceB);

Print("Device A", deviceA.Timelines.Single().PublicChanges);
Print("Device B", deviceB.Timelines.Single().PublicChanges);
var remote = Factory(deviceB).CreateRemote(server, server.Timelines[0]);
// A null after-id asks for the log from its first change, up to 1000 changes.
Print("Server", (await remote.GetNewPublicChangesAsync(timelineA.TimelineKey, null, 1000, CancellationToken.None)).Changes);
return 0;

// The device itself fills several of the factory's roles; each call builds a new lock service,
// HTTP client factory and environment database over that device's document file.
TimelineSynchronizationFactory Factory(Device device) => new TimelineSynchronizationFactory(
    device, new TimelineLockService(), device, device, new ServerHttpClientFactory(),
    new TimelineEnvironmentDatabase(device.Documents), device);

async Task SyncAsync(Device device)
{
    var factory = Factory(device);
    var timeline = server.Timelines![0];
    // Both directions in batches of up to 1000; the Func<bool> always answers true, and progress
    // goes to the console prefixed with the device's environment id.
    await new TimelineSynchronizationService().SynchronizeAsync(
        factory.CreateRemote(server, timeline), factory.CreateLocal(timeline), factory.CreateHandler(server, timeline),
        TimelineSynchronizationDirection.Both, 1000, false, null, () => true,
        progress => Console.WriteLine($"{device.EnvironmentId}: {progress}%"), CancellationToken.None);
}

// Each change goes on its own indented line as id and data; an empty list prints the title alone.
void Print(string title, IEnumerable<Change> changes) =>
    Console.WriteLine($"{title}:{string.Concat(changes.Select(c => $"\n  {c.ChangeId} {c.Data}"))}");

/// <summary>A device's part: its timelines in memory, its environment and document file, no settings.</summary>
class Device : ITimelineService, ITimelineCache, IDeviceInfoReader, IGlobalAppSettingsSnapshot
{
    private readonly Dictionary<string, Timeline> _timelines = new Dictionary<string, Timeline>();

    public Device(string environmentId) => EnvironmentId = environmentId;

    public string EnvironmentId { get; }
    public DocumentDatabase Documents { get; } = new DocumentDatabase(Path.Combine(Path.GetTempPath(), $"example-{Guid.NewGuid():N}.db"));
    public Timeline[] Timelines => _timelines.Values.ToArray();
    public Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken) => Task.FromResult(_timelines.GetValueOrDefault(timelineKey));
    public Task SaveTimelineAsync(Timeline timeline, CancellationToken cancellationToken) => Task.FromResult(_timelines[timeline.TimelineKey] = timeline);
    public Task DeleteTimelineAsync(string timelineKey, CancellationToken cancellationToken) => Task.FromResult(_timelines.Remove(timelineKey));
    public Task<DeviceInfo> GetDeviceInfoAsync(CancellationToken cancellationToken) => Task.FromResult(new DeviceInfo(EnvironmentId));
    /// <summary>
    /// Every setting read through this snapshot is its type's default value, whatever the key.
    /// </summary>
    public T Get<T>(string key) => default!;
}
