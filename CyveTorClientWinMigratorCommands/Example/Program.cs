// Reads an old client's database, given on the command line, and prints what the readers read.
using System;
using System.Linq;
using System.Threading;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.PinnedTags;
using Newtonsoft.Json;

// With no database path, the usage line goes to standard error and the program exits with code 1.
// A second argument, when present, is passed as the password; otherwise null is passed.
if (args.Length < 1)
{
    Console.Error.WriteLine("usage: dotnet run --project CyveTorClientWinMigratorCommands/Example -- OLD_DATABASE_FILE [PASSWORD]");
    return 1;
}

var reader = new SourceDatabaseReader(args[0], args.Length > 1 ? args[1] : null);
var ct = CancellationToken.None;
// Each result is written as indented JSON under its title. Lazy sequences are enumerated by the
// serializer here, so their queries run inside this call.
void Print(string title, object? value) => Console.WriteLine($"{title}: {JsonConvert.SerializeObject(value, Formatting.Indented)}");

reader.AssertPassword(ct);
Print("Database settings", reader.GetDatabaseSettings(ct));
// Materialised once because the timelines are walked three more times below; the folders and
// activities are materialised for the same reason.
var timelines = reader.GetTimelines(ct).ToArray();
Print("Timelines", timelines);
var folders = timelines.SelectMany(t => reader.GetFolders(t.TimelineId, ct)).ToArray();
var activities = timelines.SelectMany(t => reader.GetActivities(t.TimelineId, ct)).ToArray();
foreach (var timeline in timelines)
{
    Console.WriteLine($"Activities of timeline {timeline.TimelineId}: {reader.CountActivities(timeline.TimelineId, ct)}");
}

Print("Folders of the timelines", folders);
Print("Activities in start order", activities);
// Distinct removes repeats from the folders gathered across all timelines.
Print("Folders by id", reader.GetFolders(folders.Select(f => f.FolderId).Distinct().ToArray(), ct));
Print("Folders by key", reader.GetFolders(folders.Select(f => f.Key).Distinct().ToArray(), ct));
// Activities without a group are dropped, and repeated group ids are kept once: group ids 4, null,
// 4 give the lookup [4].
Print("Groups of the activities", reader.GetGroups(activities.Where(a => a.GroupId != null).Select(a => a.GroupId!.Value).Distinct().ToArray(), ct));
// The group-list ids are fixed, not taken from the data read above.
Print("Group lists 50 and 51", reader.GetGroupLists(new[] { 50, 51 }, ct));
Print("Group statistics", reader.GetGroupStatistics(ct));
Print("Statistics groups", reader.GetStatisticsGroups(ct));
Print("Top statistics", reader.TopStatisticses(ct));
Print("Statistics", reader.EnumerateStatistics(ct));
Print("Timesheets", reader.GetTimesheets(ct));
Print("Timesheets (JSON)", reader.EnumerateTimesheets(ct));
Print("Tag shortcuts", reader.GetTagShortcuts(ct));
Print("Pinned tags, migrated", TargetPinnedTagsMigrator.GetPinnedTags(reader, ct));
Print("Last stopwatch tag", reader.GetLastStopwatchTag(ct));
Print("Last timer durations", reader.GetLastTimerDurations(ct));
Print("Last pomodoro tag", reader.GetLastPomodoroTag(ct));
Print("Recent searches", reader.GetRecentSearches(ct));
Print("QuickBooks export settings", reader.GetQuickBooksExportSettings(ct));
Print("FreshBooks slots", reader.ReadFreshBooksClientSlotsPerTaskSlots(ct));
Print("Tag source instances", reader.GetTagSourceInstanceDocuments(ct));
Print("Servers", reader.GetServers(ct));
Print("Server documents", reader.GetServerDocuments(ct));
Print("Timeline shares", reader.GetTimelineShares(ct));
Console.WriteLine($"Sequence 'invoice': {reader.GetSequenceValue("invoice", ct)}");
// Reaching the end means no read threw, so the exit code is 0.
return 0;
