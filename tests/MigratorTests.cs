/*
 * Tests the migrator's reading of an old database, along with a few helpers beside it. Each test
 * makes a fresh file from sample-old-database.sql through SQLite, optionally followed by extra
 * SQL, and reads it with SourceDatabaseReader; the expected rows, ids and keys are the ones that
 * script inserts. Deleting the MT_KEY_VALUE rows is how the tests check that the readers used with
 * it give null when nothing is stored. Other tests cover the pinned tag migration, documents
 * written by LastActiveTagDatabase and read through a reopened database, the key hash maps, and
 * text data mapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Timesheets;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.PinnedTags;
using Microsoft.Data.Sqlite;
using Oblatix.CyveTor.Shared.Tags.Labels;
using Shared.Storage.DocumentDb;
using Xunit;

namespace CyveTor.Tests
{
    public class MigratorTests
    {
        private static readonly CancellationToken Ct = CancellationToken.None;
        /// <summary>
        /// A u8 literal of sixteen characters gives the sixteen bytes Guid(byte[]) needs. These are
        /// the GUIDs the tests expect wherever the sample's rows refer to its timelines.
        /// </summary>
        private static readonly Guid Timeline1 = new Guid("ABCDEFGHIJKLMNOP"u8.ToArray());
        private static readonly Guid Timeline2 = new Guid("0123456789012345"u8.ToArray());

        /// <summary>Makes the sample old database in a new file; <paramref name="sql"/> then runs on it.</summary>
        internal static string MakeDatabase(string sql = "")
        {
            // A random name in the temp folder keeps each test's file apart; the file is a SQLite
            // file despite the .sdf name.
            var path = Path.Combine(Path.GetTempPath(), $"old-{Guid.NewGuid():N}.sdf");
            // Pooling is off, so disposing the connection closes the file instead of keeping it
            // open in a pool.
            using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
            connection.Open();
            using var command = connection.CreateCommand();
            // The extra SQL runs after the whole script, so it can change the sample rows, as
            // DELETE FROM MT_KEY_VALUE does in these tests. The script is read from the working
            // directory.
            command.CommandText = File.ReadAllText("sample-old-database.sql") + sql;
            // One call runs every statement of the combined text.
            command.ExecuteNonQuery();
            return path;
        }

        private static SourceDatabaseReader Reader(string sql = "") => new SourceDatabaseReader(MakeDatabase(sql), null);

        [Fact]
        public void OpensAndChecksTheDatabase()
        {
            var reader = Reader();
            reader.AssertPassword(Ct);
            var settings = reader.GetDatabaseSettings(Ct);
            Assert.Equal(("db-1", "Office", (bool?)false), (settings.DatabaseId, settings.InstanceName, settings.IsDefaultInstanceName));

            // A file that does not exist makes AssertPassword throw, and any exception type is
            // accepted.
            Assert.ThrowsAny<Exception>(() => new SourceDatabaseReader(Path.Combine(Path.GetTempPath(), "missing.sdf"), null).AssertPassword(Ct));
            // With the key-value rows deleted there are no settings, and null comes back rather
            // than an exception.
            Assert.Null(Reader("DELETE FROM MT_KEY_VALUE;").GetDatabaseSettings(Ct));
        }

        [Fact]
        public void ReadsTimelinesFoldersAndGroups()
        {
            var reader = Reader();
            var timelines = reader.GetTimelines(Ct).ToArray();
            // Both sample timelines come back, 1 then 2, and the first is the Computer usage one
            // with Timeline1 as its GUID.
            Assert.Equal(new[] { 1, 2 }, timelines.Select(t => t.TimelineId));
            Assert.Equal((Timeline1, "Computer usage", false, true, true), (timelines[0].Guid, timelines[0].DisplayName, timelines[0].IsClone, timelines[0].IsClientData, timelines[0].IsVisible));

            var folders = reader.GetFolders(1, Ct).ToArray();
            // Lists all folders of timeline 1, with their colors as the stored integers.
            Assert.Equal(new[] { (10, "folder-work", "Work", 255), (11, "folder-home", "Home", 65280) }, folders.Select(f => (f.FolderId, f.Key, f.DisplayName, f.Color)));
            // Folders can also be picked by id, here 11, or by key, here folder-work for folder
            // 10.
            Assert.Equal(new[] { 11 }, reader.GetFolders(new[] { 11 }, Ct).Select(f => f.FolderId));
            Assert.Equal(new[] { 10 }, reader.GetFolders(new[] { "folder-work" }, Ct).Select(f => f.FolderId));

            // One result per category rule: group 100 has two.
            var groups = reader.GetGroups(new[] { 100, 101 }, Ct).ToArray();
            // Rules 1000 and 1001 both belong to group 100, and rule 1002 belongs to group 101.
            Assert.Equal(new[] { (1000, 100), (1001, 100), (1002, 101) }, groups.Select(g => (g.GroupCategoryRule.Id, g.Group.Id)));
            var rule = groups[1].GroupCategoryRule;
            // Rule 1001 hangs under rule 1000, joins with Or, excludes and navigates to 5, while
            // its root rule 1000 has no parent.
            Assert.Equal((1000, SourceLogicOperator.Or, true, 5), (rule.ParentId, rule.ConcatLogic, rule.IsExclude, rule.NavigateId));
            Assert.Null(groups[0].GroupCategoryRule.ParentId);
            // Group 101 is admin, with its color kept as text and marked protected.
            Assert.Equal(("admin", "Admin", "#00FF00", true), (groups[2].Group.GroupKey, groups[2].Group.DisplayName, groups[2].Group.Color, groups[2].Group.IsProtected));
            // Looking up by the key admin gives its single rule 1002.
            Assert.Equal(new[] { 1002 }, reader.GetGroups(new[] { "admin" }, Ct).Select(g => g.GroupCategoryRule.Id));

            var lists = reader.GetGroupLists(new[] { 50 }, Ct).Select(l => l.GroupListGroup).ToArray();
            // Group list 50 has two entries, and its nullable columns read as null where the
            // sample leaves them empty.
            Assert.Equal(new[] { (1, (int?)2, (int?)null, "init-1"), (2, null, 3, null) }, lists.Select(l => (l.Id, l.SortOrder, l.Flag, l.InitialId)));

            // ReadGroups returns the group records themselves: group 100 sits in folder 10 with
            // key project-a and SkipColor set.
            Assert.Equal(new[] { ("Project A", 10, "project-a", true) }, reader.ReadGroups(new[] { 100 }, Ct).Select(g => (g.DisplayName, g.FolderId!.Value, g.Key, g.SkipColor)));
            // Looked up by key, group 101 has no folder and raw text data <Data/>.
            Assert.Equal(new[] { (101, (int?)null, "<Data/>") }, reader.ReadGroups(new[] { "admin" }, Ct).Select(g => (g.GroupId, g.FolderId, g.TextData)));
            // ReadFolders by key gives folder 11 with the same values GetFolders gave.
            Assert.Equal(new[] { (11, "Home", 65280, "folder-home") }, reader.ReadFolders(new[] { "folder-home" }, Ct).Select(f => (f.FolderId, f.DisplayName, f.Color, f.Key)));
        }

        [Fact]
        public void CountsAndNumbersActivitiesOfOneTimeline()
        {
            var reader = Reader();
            Assert.Equal(3, reader.CountActivities(1, Ct));
            var activities = reader.GetActivities(1, Ct).ToArray();
            // RowNumber counts 1, 2, 3 in the order read, which is not ActivityId order: the
            // activities come as 2, 3 and 1.
            Assert.Equal(new[] { (1L, 2), (2L, 3), (3L, 1) }, activities.Select(a => (a.RowNumber, a.ActivityId)));
            // The expected start time is built from a tick count with zero offset.
            Assert.Equal(new DateTimeOffset(638000000000000010, TimeSpan.Zero), activities[0].StartTime);
            // The second activity read, activity 3, carries group 101.
            Assert.Equal((int?)101, activities[1].GroupId);
        }

        [Fact]
        public void ReadsStatistics()
        {
            var reader = Reader();
            // There are two statistics rows, both for Timeline2: project-a on day start 100
            // lasting 50, and admin on 200 lasting 70.
            Assert.Equal(new[] { (Timeline2, "project-a", 100L, 50L), (Timeline2, "admin", 200L, 70L) }, reader.GetGroupStatistics(Ct).Select(s => (s.TimelineGuid, s.GroupKey, s.DayStartTime, s.Duration)));
            Assert.Equal(new[] { (Timeline2, "project-a") }, reader.GetGroupStatisticsGroup(Ct).Select(s => (s.TimelineGuid, s.GroupKey)));
            // Here the one row belongs to Timeline1, with day start 300.
            Assert.Equal(new[] { (Timeline1, "project-a", 300L) }, reader.GetStatisticsGroups(Ct).Select(s => (s.TimelineGuid, s.GroupKey, s.DayStartTime)));
            // Top statistics keep a null folder where the row has none, as the second entry shows.
            Assert.Equal(new[] { (1, 10, "Applications", (int?)10), (2, 5, "Documents", null) }, reader.TopStatisticses(Ct).Select(s => (s.TopStatisticsId, s.TopCount, s.TopType, s.FolderId)));
            Assert.Equal(new[] { (1, "And", "rule-a"), (2, "Or", "rule-b") }, reader.GroupStatisticses(Ct).Select(s => (s.GroupStatisticsId, s.Operator, s.MatchingRules)));
            // Each group statistics link points either at a group (100) or at a folder (10), with
            // the other value null.
            Assert.Equal(new[] { (1, 1, (int?)100, (int?)null), (2, 2, null, 10) }, reader.GroupStatisticsGroups(Ct).Select(s => (s.GroupStatisticsGroupId, s.GroupStatisticsId, s.GroupId, s.FolderId)));
            Assert.Equal(new[] { ("Work time", true, (int?)1), ("Idle", false, null) }, reader.EnumerateStatistics(Ct).Select(s => (s.Name, s.IsVisible, s.TimelineId)));
            // Daily has no graph type and Weekly has no timeline, so both read as null.
            Assert.Equal(new[] { ("Daily", (int?)null, 77, (int?)1), ("Weekly", 3, 78, null) }, reader.EnumerateStatisticsGrops(Ct).Select(s => (s.Name, s.GraphType, s.UpdatedTimestamp, s.TimelineId)));
        }

        [Fact]
        public void ReadsTimesheetsWithChildrenAndSavedViews()
        {
            var reader = Reader();
            var sheets = reader.GetTimesheets(Ct).ToArray();
            // Sheet 1 holds sheets 2 and 3 as children, while sheet 2 also appears on its own with
            // none.
            Assert.Equal(new[] { 2, 3 }, sheets.Single(s => s.Id == 1).Children.Select(c => c.Id));
            // sheets[0] is sheet 1 here; its second child, sheet 3, is protected and covers two
            // records.
            Assert.Equal(("Second half", 2, true), (sheets[0].Children[1].Comment, sheets[0].Children[1].NumberOfRecords, sheets[0].Children[1].IsProtected));
            Assert.Empty(sheets.Single(s => s.Id == 2).Children);

            // EnumerateTimesheets gives the timesheets with their saved view settings attached.
            var fromJson = reader.EnumerateTimesheets(Ct).ToArray();
            Assert.Equal(new[] { "January", "February" }, fromJson.Select(s => s.Comment));
            Assert.Equal(new[] { 1, 2 }, fromJson[0].ColumnsViewSave.ColumnTypes);
            Assert.Equal((SourceDateRangeType.Month, -1), (fromJson[0].DateRangeViewSave.DateRangeType, fromJson[0].DateRangeViewSave.From));
            Assert.Equal(15, fromJson[0].RoundViewSave.RoundingPrecision);
            Assert.Equal(new[] { "tl-1" }, fromJson[0].TimelineSelectViewSave.SelectedTimelines);
            // A sheet saved without a rounding view gives null rather than a default one.
            Assert.Null(fromJson[1].RoundViewSave);
        }

        [Fact]
        public void ReadsTagsAndMigratesPinnedTags()
        {
            var reader = Reader();
            // Shortcuts Ctrl+1 and Ctrl+2 point at project-a and admin.
            Assert.Equal(new[] { ("Ctrl+1", "project-a"), ("Ctrl+2", "admin") }, reader.GetTagShortcuts(Ct).Select(s => (s.Key, s.GraphKey)));

            var pinned = TargetPinnedTagsMigrator.GetPinnedTags(reader, Ct);
            // The first pin's tags are its groups followed by the Billable label, so a billable
            // pin gains that tag when migrated.
            Assert.Equal(new[] { "Project A", "Design", TagLabels.Billable }, pinned[0].Tags);
            Assert.Null(pinned[0].Notes);
            Assert.Equal(new[] { "Admin" }, pinned[1].Tags);
            // The second pin keeps its notes and pin index 1.
            Assert.Equal(("weekly", 1), (pinned[1].Notes, pinned[1].PinIndex));

            Assert.Equal("Stopwatch", reader.GetLastActiveTagController(Ct).Name);
            var stopwatch = reader.GetLastStopwatchTag(Ct);
            // The stopwatch keeps one group, a billable flag and notes.
            Assert.Equal(("Project A", true, "spec"), (stopwatch.Groups.Single(), stopwatch.IsBillable, stopwatch.Notes));
            // Timer durations come back as TimeSpan values, 5 and 25 minutes, under their keys.
            Assert.Equal(new[] { ("short", TimeSpan.FromMinutes(5)), ("long", TimeSpan.FromMinutes(25)) }, reader.GetLastTimerDurations(Ct).DurationList.Select(d => (d.Key, d.Value)));
            var pomodoro = reader.GetLastPomodoroTag(Ct);
            // A pomodoro holds separate work and break tags, each with its own notes.
            Assert.Equal(("focus", "Break"), (pomodoro.WorkTag.Notes, pomodoro.BreakTag.Groups.Single()));
            Assert.Equal(new[] { ("invoice", "tl-1"), ("review", "tl-2") }, reader.GetRecentSearches(Ct).Searches.Select(s => (s.SearchText, s.TimelineKey)));

            // With MT_KEY_VALUE emptied, each reading below gives null instead of throwing.
            var empty = Reader("DELETE FROM MT_KEY_VALUE;");
            Assert.Null(TargetPinnedTagsMigrator.GetPinnedTags(empty, Ct));
            Assert.Null(empty.GetLastActiveTagController(Ct));
            Assert.Null(empty.GetLastStopwatchTag(Ct));
            Assert.Null(empty.GetLastTimerDurations(Ct));
            Assert.Null(empty.GetLastPomodoroTag(Ct));
            Assert.Null(empty.GetRecentSearches(Ct));
            Assert.Null(empty.GetQuickBooksExportSettings(Ct));
        }

        [Fact]
        public void ReadsPlugInDocumentsWithTheirContent()
        {
            var reader = Reader();
            // Plug-in document content is read by field name and cast to the expected type.
            Assert.Equal("books.qbw", (string)reader.GetQuickBooksExportSettings(Ct).Content["CompanyFile"]);
            Assert.Equal(new[] { 12, 13 }, reader.GetFreshBooksDailyTimeEntryPerProjectDocuments(Ct).Select(d => (int)d.Content["ProjectId"]));
            var slots = reader.ReadFreshBooksClientSlotsPerTaskSlots(Ct).ToArray();
            // Each slot keeps its two index values beside the content.
            Assert.Equal(new[] { ("client-1", "task-1", 12), ("client-2", "task-2", 13) }, slots.Select(s => (s.Index1, s.Index2, (int)s.Content["ProjectId"])));
            Assert.Equal(new[] { "Calendar", "Tasks" }, reader.GetTagSourceInstanceDocuments(Ct).Select(d => (string)d.Content["Name"]));
            var cache = reader.GetTagSourceInstanceCacheDocuments(Ct).Single();
            // The one cache document belongs to tag source instance 4, and its Tags field is a
            // list whose first item is Meeting.
            Assert.Equal((4, "Meeting"), (cache.TagSourceInstanceId, (string)cache.Content["Tags"][0]));
        }

        [Fact]
        public void ReadsServersSharesAndSequences()
        {
            var reader = Reader();
            var servers = reader.GetServers(Ct).ToArray();
            // Server 1 has all its values, while server 2 comes back with a null connect date and
            // GUID and status 0.
            Assert.Equal(new[] { (1, "key-1", (long?)500, 1, (Guid?)new Guid("3f2504e0-4f89-11d3-9a0c-0305e82c3301")), (2, "key-2", null, 0, null) },
                servers.Select(s => (s.Id, s.Key, s.LastConnectDate, s.Status, s.SelectedTimelineGuid)));
            // Server documents carry a paused flag for each server id.
            Assert.Equal(new[] { (1, true), (2, false) }, reader.GetServerDocuments(Ct).Select(d => (d.ServerId, d.IsPaused)));
            var shares = reader.GetTimelineShares(Ct).ToArray();
            // The second share has a null public key and date, is disabled, and is marked as being
            // on an unsupported server version.
            Assert.Equal(new[] { ("share-1", "pk-1", true, (long?)600, false), ("share-2", null, false, null, true) },
                shares.Select(s => (s.ShareKey, s.PublicKey, s.IsEnabled, s.LastShareDate, s.IsUnsupportedServerVersion)));
            Assert.Equal(new Guid("9a1b6c2d-0000-4000-8000-000000000002"), shares[1].Guid);
            // A named sequence gives its current value 42, and a name not present gives null.
            Assert.Equal(42, reader.GetSequenceValue("invoice", Ct));
            Assert.Null(reader.GetSequenceValue("unknown", Ct));
        }

        [Fact]
        public async Task LastActiveTagDatabaseStoresItsDocuments()
        {
            var path = Path.Combine(Path.GetTempPath(), $"target-{Guid.NewGuid():N}.db");
            // Writes the four last-active documents into a fresh file.
            var database = new LastActiveTagDatabase(new DocumentDatabase(path));
            await database.UpdateLastActiveTagControllerAsync(new LastActiveTagController("Timer"), Ct);
            await database.UpdateLastStopwatchTagAsync(new LastStopwatchTag(new[] { "a", "b" }, "n"), Ct);
            await database.UpdateLastPomodoroTagAsync(new LastPomodoroTag(new TagNoteCombination(new[] { "w" }, null), new TagNoteCombination(new[] { "b" }, "rest")), Ct);
            await database.UpdateLastTimerDurationsAsync(new LastTimerDurations(new List<LastDurationKeyValuePair> { new("k", TimeSpan.FromMinutes(3)) }), Ct);

            // Read back through a database opened anew on the same file.
            var reopened = new DocumentDatabase(path);
            // The new instance is dropped at once, so only what its constructor does to reopened
            // takes effect before the reads.
            new LastActiveTagDatabase(reopened);
            // Single fails unless exactly one document of each type is stored.
            Assert.Equal("Timer", (await reopened.GetAsync<LastActiveTagController>(DocumentQuery.All, Ct)).Single().Name);
            var stopwatch = (await reopened.GetAsync<LastStopwatchTag>(DocumentQuery.All, Ct)).Single();
            Assert.Equal(new[] { "a", "b" }, stopwatch.Tags);
            Assert.Equal("n", stopwatch.Notes);
            var pomodoro = (await reopened.GetAsync<LastPomodoroTag>(DocumentQuery.All, Ct)).Single();
            // The work tag's first tag and the break tag's notes come back as written.
            Assert.Equal(("w", "rest"), (pomodoro.WorkTag.Tags[0], pomodoro.BreakTag.Notes));
            var durations = (await reopened.GetAsync<LastTimerDurations>(DocumentQuery.All, Ct)).Single();
            Assert.Equal(TimeSpan.FromMinutes(3), durations.DurationList.Single().Value);
        }

        [Fact]
        public void MapsKeyHashesAndTextData()
        {
            // A hash round trip of Away gives a display key that equals Away ignoring case but not
            // exactly. The display name from the same hash is Away itself.
            var displayKey = ComputerUsageKeys.GetDisplayKeyFromKeyHash(ComputerUsageKeys.GetKeyHashFromKey(ComputerUsageKeys.Away));
            Assert.Equal(ComputerUsageKeys.Away, displayKey.ToLowerInvariant());
            Assert.NotEqual(ComputerUsageKeys.Away, displayKey);
            Assert.Equal(ComputerUsageKeys.Away, ComputerUsageKeys.GetDisplayNameFromKeyHash(ComputerUsageKeys.GetKeyHashFromKey(ComputerUsageKeys.Away)));
            // A hash that no key maps to gives null.
            Assert.Null(ComputerUsageKeys.GetDisplayNameFromKeyHash("unknown"));
            // Document folder keys give their own display key and display name, WebSite and file
            // for the two tested.
            Assert.Equal("WebSite", DocumentFolderKeys.GetDisplayKeyFromKeyHash(DocumentFolderKeys.GetKeyHashFromKey(DocumentFolderKeys.WebSites)));
            Assert.Equal("file", DocumentFolderKeys.GetDisplayNameFromKeyHash(DocumentFolderKeys.GetKeyHashFromKey(DocumentFolderKeys.Files)));
            // An unknown hash gives a null display key here too.
            Assert.Null(DocumentFolderKeys.GetDisplayKeyFromKeyHash("unknown"));

            // The text data starts with a byte order mark and holds a title, a related activity
            // id, a base64 value and an empty element.
            var textData = "\uFEFF<Data><Title>Spec</Title><RelatedActivityId>5</RelatedActivityId><EncodedBase64Value>AA==</EncodedBase64Value><Empty/></Data>";
            // Only title and relatedActivityId come out, each element name with a lowercase first
            // letter. The id 5 is replaced through the map by 50, as an int.
            Assert.Equal(new[] { new KeyValuePair<string, object>("title", "Spec"), new KeyValuePair<string, object>("relatedActivityId", 50) },
                SourceEntityTextDataHelper.GetMappedValuesFromTextData(textData, new Dictionary<int, int> { [5] = 50 }));
            // With an empty map the activity id has no replacement and is left out, leaving only
            // title.
            Assert.Equal(new[] { "title" }, SourceEntityTextDataHelper.GetMappedValuesFromTextData(textData, new Dictionary<int, int>()).Select(p => p.Key));
            // Empty text gives no values rather than an error.
            Assert.Empty(SourceEntityTextDataHelper.GetMappedValuesFromTextData("", new Dictionary<int, int>()));
        }
    }
}
