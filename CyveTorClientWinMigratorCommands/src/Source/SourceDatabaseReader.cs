/*
 * Reads a SQL Server Compact database file, opened with an optional password, and turns its tables
 * and JSON key-value rows into Source* objects for migration. Each public reader method opens its
 * own connection through CreateConnection and checks the cancellation token once it is open. It
 * then runs its query and maps the columns, either by position from object arrays or through the
 * Query helper. Methods returning IEnumerable are iterators, so nothing is read when they are
 * called: the connection opens on the first MoveNext and closes only when enumeration ends or the
 * enumerator is disposed. The connection string is the only state kept between calls, so the calls
 * are independent and may run in any order. AssertPassword can be called first so that a bad file
 * or password fails before any data is read.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Linq;
using System.Threading;
using Oblatix.CyveTor.Shared.Database;
using Oblatix.CyveTor.Shared.Json;
using Oblatix.CyveTor.Shared.Profiling;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.ActiveTag;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.PinnedTags;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Plugins.FreshBooks;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.QuickBooksExport;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.RecentSearch;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Server;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Statistics;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.TagShortcuts;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.TagSource;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Timesheets;
using Newtonsoft.Json;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source
{
    public partial class SourceDatabaseReader
    {
        /// <summary>
        /// Set once in the constructor and read by every CreateConnection call; nothing else is
        /// kept on the instance, so one call's result never depends on an earlier call.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// Builds the connection string but opens nothing, so a wrong path or password only shows
        /// up on the first read or on AssertPassword. With path db.sdf and password pw the result
        /// is Data Source="db.sdf"; Password='pw'; Persist Security Info=False; while a null or
        /// empty password drops the Password part and gives Data Source="db.sdf"; Persist Security
        /// Info=False;.
        /// </summary>
        public SourceDatabaseReader(string databasePath, string databasePassword)
        {
            // The path is wrapped in double quotes so that spaces in it stay part of the value.
            // The password fragment carries its own leading semicolon, so the empty case leaves a
            // single separator. Persist Security Info=False keeps the password out of the
            // connection's ConnectionString once it is open.
            _connectionString = string.Format(
                "Data Source=\"{0}\"{1}; Persist Security Info=False;",
                databasePath,
                string.IsNullOrEmpty(databasePassword)
                    ? string.Empty
                    : string.Format("; Password='{0}'", databasePassword));
        }

        /// <summary>
        /// Reads one JSON document from MT_KEY_VALUE and deserializes it into
        /// SourceDatabaseSettings, or returns null when the query gives back no value.
        /// </summary>
        public SourceDatabaseSettings GetDatabaseSettings(CancellationToken cancellationToken)
        {
            // The profiler scope wraps connection opening as well as the query, so the measured
            // time includes the cost of Open.
            using (Profiler.Task(nameof(GetDatabaseSettings)))
            {
                // The using block disposes the connection as soon as the single value has been
                // read, so no connection outlives one getter call.
                using (var connection = CreateConnection(cancellationToken))
                {
                    // CreateConnection already checks the token before opening; this second check
                    // catches a cancel that arrives while Open runs, before any query is sent.
                    cancellationToken.ThrowIfCancellationRequested();

                    // The row is chosen by a fixed Id literal; the other single-document getters
                    // below differ only in this literal and the target type.
                    var query = @"SELECT Value
                              FROM MT_KEY_VALUE kv
                              WHERE kv.Id = 'A5018973-7DE6-42BB-B685-9A9470A80509'";

                    // Only the Value column of the first matching row is read.
                    var json = connection.ExecuteScalar<string>(query);
                    // A missing document is reported as null rather than as a default settings
                    // object, so callers must handle null.
                    if (json == null)
                    {
                        return null;
                    }

                    // Every JSON read in this class uses JsonSettings.Default, so all stored
                    // documents are parsed under the same serializer rules.
                    return JsonConvert.DeserializeObject<SourceDatabaseSettings>(
                        json,
                        JsonSettings.Default);
                }
            }
        }

        /// <summary>
        /// Lists every timeline in the file; the query has no filter, so hidden, cloned and
        /// client-data timelines are all included.
        /// </summary>
        public IEnumerable<SourceTimeline> GetTimelines(CancellationToken cancellationToken)
        {
            // Because this is an iterator, the profiler scope and the connection both stay open
            // until the caller finishes or disposes the enumeration, so the measured time includes
            // whatever the caller does between rows.
            using (Profiler.Task(nameof(GetTimelines)))
            {
                using (var connection = CreateConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var query = @"SELECT t.ID, t.Guid, t.DisplayName, t.IsClone, t.IsClientData, t.IsVisible FROM MT_TIMELINE t";
                    // Rows come back as object arrays and are mapped by position, so the column
                    // order in the SELECT must match the indexes used below.
                    foreach (var obj in connection.Query<object[]>(query))
                    {
                        // The Guid column arrives as raw bytes, and new Guid(byte[]) accepts
                        // exactly 16 bytes and throws on any other length. The int and bool casts
                        // are unboxing conversions, so they throw if the stored value has another
                        // type.
                        yield return new SourceTimeline
                        {
                            TimelineId = (int)obj[0],
                            Guid = new Guid((byte[])obj[1]),
                            DisplayName = (string)obj[2],
                            IsClone = (bool)obj[3],
                            IsClientData = (bool)obj[4],
                            IsVisible = (bool)obj[5]
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Lists the folders linked to one timeline through MT_TIMELINE_FOLDER, each with the NER
        /// entity columns of that link when a matching entity row exists.
        /// </summary>
        public IEnumerable<SourceFolder> GetFolders(int timelineId, CancellationToken cancellationToken)
        {
            using (var connection = CreateConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The timeline filter sits in the INNER JOIN condition, which for an inner join
                // has the same effect as a WHERE clause. The LEFT JOIN keeps folders that have no
                // matching entity row, and for them NER_ID, EntityKey and RuleKey come back null.
                // A folder with two matching entity rows would appear twice.
                var query = $@"SELECT
                    f.ID, 
                    f.FolderKey, 
                    f.GroupID, 
                    f.DisplayName, 
                    f.IsDefault, 
                    f.Color, 
                    f.ParentID, 
                    f.GUID,
                    f.IsProtected,
                    NER.NER_ID, 
                    NER.EntityKey,
                    NER.RuleKey
                    FROM MT_TIMELINE_FOLDER tf
                    INNER JOIN MT_FOLDER f ON f.ID = tf.FolderID AND tf.TimelineID = {timelineId} 
                    LEFT JOIN MT_FOLDER_NER_ENTITY NER ON NER.FOLDER_ID = f.ID AND NER.NER_ID = tf.NER_ID";

                // Rows are turned into SourceFolder by the Query helper rather than by the
                // positional casts used by most other readers here.
                foreach (var folder in connection.Query<SourceFolder>(query))
                    yield return folder;
            }
        }

        /// <summary>
        /// Loads whole MT_FOLDER rows for the given ids with no timeline link and no NER entity
        /// columns, so these results carry less than the timeline overload's.
        /// </summary>
        public IEnumerable<SourceFolder> GetFolders(int[] folderIds, CancellationToken cancellationToken)
        {
            using (var connection = CreateConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The whole folderIds array is bound to the single @folderIds placeholder in the
                // IN clause.
                var query = $@"SELECT f.*
                    FROM MT_FOLDER f
                    WHERE f.ID IN @folderIds";

                // The anonymous object's property name is what links the value to @folderIds in
                // the query text, so the two names must stay the same.
                var queryArguments = new
                {
                    folderIds
                };

                foreach (var folder in connection.Query<SourceFolder>(query, queryArguments))
                    yield return folder;
            }
        }

        /// <summary>
        /// Same as the id overload but matches on FolderKey text. IN tests membership, so a key
        /// listed twice in folderKeys still returns its folder once, and keys with no folder are
        /// simply absent from the result.
        /// </summary>
        public IEnumerable<SourceFolder> GetFolders(string[] folderKeys, CancellationToken cancellationToken)
        {
            using (var connection = CreateConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var query = $@"SELECT f.*
                    FROM MT_FOLDER f
                    WHERE f.FolderKey IN @folderKeys";

                var queryArguments = new
                {
                    folderKeys
                };

                foreach (var folder in connection.Query<SourceFolder>(query, queryArguments))
                    yield return folder;
            }
        }

        /// <summary>
        /// Returns one SourceGroup per category rule whose group id is in groupIds. Because of the
        /// INNER JOIN, a group with three rules yields three items sharing the same Group values,
        /// and a group with no rules yields nothing.
        /// </summary>
        public IEnumerable<SourceGroup> GetGroups(int[] groupIds, CancellationToken cancellationToken)
        {
            using (var connection = CreateConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Columns 0 to 12 come from the rule and 13 to 17 from the group, and the mapping
                // below depends on that split. GraphNodeID on the rule points at MT_GROUP.ID, and
                // the group's key is read from GraphKey.
                var query = @"SELECT gcr.ID, gcr.ParentID, gcr.GraphNodeID, gcr.RuleType, gcr.Pattern, gcr.ConcatLogic, gcr.IsExclude, gcr.IsCaseSensitive, gcr.IsRegex, gcr.IsBasic, gcr.IsWildcard, gcr.NavigateID, gcr.GraphUID, g.ID, g.GraphKey, g.DisplayName, g.Color, g.IsProtected
                    FROM MT_GROUP_CATEGORY_RULE gcr
                    INNER JOIN MT_GROUP g ON g.ID = gcr.GraphNodeID
                    WHERE g.ID IN @groupIds";

                var queryArguments = new
                {
                    groupIds
                };

                // ParentId and NavigateId are read as int? and may be null; the other ints and
                // bools are unboxed directly. ConcatLogic is read as an int and then cast to
                // SourceLogicOperator, so any stored number passes through even if the enum has no
                // member with that value.
                foreach (var obj in connection.Query<object[]>(query, queryArguments))
                {
                    yield return new SourceGroup
                    {
                        GroupCategoryRule = new SourceGroupCategoryRule
                        {
                            Id = (int)obj[0],
                            ParentId = (int?)obj[1],
                            GraphNodeId = (int)obj[2],
                            RuleType = (int)obj[3],
                            Pattern = (string)obj[4],
                            ConcatLogic = (SourceLogicOperator)(int)obj[5],
                            IsExclude = (bool)obj[6],
                            IsCaseSensitive = (bool)obj[7],
                            IsRegex = (bool)obj[8],
                            IsBasic = (bool)obj[9],
                            IsWildcard = (bool)obj[10],
                            NavigateId = (int?)obj[11],
                            GraphUid = new Guid((byte[])obj[12]),
                        },
                        Group = new SourceGroupModel
                        {
                            Id = (int)obj[13],
                            GroupKey = (string)obj[14],
                            DisplayName = (string)obj[15],
                            Color = (string)obj[16],
                            IsProtected = (bool)obj[17]
                        }
                    };
                }
            }
        }

        /// <summary>
        /// Same query and mapping as the id overload, filtered on GraphKey instead of ID; any
        /// change to the column list or the indexes has to be made in both.
        /// </summary>
        public IEnumerable<SourceGroup> GetGroups(string[] groupKeys, CancellationToken cancellationToken)
        {
            using (var connection = CreateConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var query = @"SELECT gcr.ID, gcr.ParentID, gcr.GraphNodeID, gcr.RuleType, gcr.Pattern, gcr.ConcatLogic, gcr.IsExclude, gcr.IsCaseSensitive, gcr.IsRegex, gcr.IsBasic, gcr.IsWildcard, gcr.NavigateID, gcr.GraphUID, g.ID, g.GraphKey, g.DisplayName, g.Color, g.IsProtected
                    FROM MT_GROUP_CATEGORY_RULE gcr
                    INNER JOIN MT_GROUP g ON g.ID = gcr.GraphNodeID
                    WHERE g.GraphKey IN @groupKeys";

                var queryArguments = new
                {
                    groupKeys
                };

                foreach (var obj in connection.Query<object[]>(query, queryArguments))
                {
                    yield return new SourceGroup
                    {
                        GroupCategoryRule = new SourceGroupCategoryRule
                        {
                            Id = (int)obj[0],
                            ParentId = (int?)obj[1],
                            GraphNodeId = (int)obj[2],
                            RuleType = (int)obj[3],
                            Pattern = (string)obj[4],
                            ConcatLogic = (SourceLogicOperator)(int)obj[5],
                            IsExclude = (bool)obj[6],
                            IsCaseSensitive = (bool)obj[7],
                            IsRegex = (bool)obj[8],
                            IsBasic = (bool)obj[9],
                            IsWildcard = (bool)obj[10],
                            NavigateId = (int?)obj[11],
                            GraphUid = new Guid((byte[])obj[12]),
                        },
                        Group = new SourceGroupModel
                        {
                            Id = (int)obj[13],
                            GroupKey = (string)obj[14],
                            DisplayName = (string)obj[15],
                            Color = (string)obj[16],
                            IsProtected = (bool)obj[17]
                        }
                    };
                }
            }
        }

        /// <summary>
        /// Reads only the member rows of MT_GROUP_LIST_GROUP for the given list ids, without
        /// joining the lists themselves. Each SourceGroupList therefore wraps a single member row,
        /// and several items can share one GroupListId.
        /// </summary>
        public IEnumerable<SourceGroupList> GetGroupLists(int[] groupListIds, CancellationToken cancellationToken)
        {
            using (var connection = CreateConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var query = @"SELECT glg.ID, glg.GroupListID, glg.GraphNodeID, glg.DisplayName, glg.SortOrder, glg.Flag, glg.IsNew, glg.CalendarEventCategoryID, glg.InitialId
                    FROM MT_GROUP_LIST_GROUP glg
                    WHERE glg.GroupListID IN @groupListIds";

                var queryArguments = new
                {
                    groupListIds
                };

                // SortOrder, Flag and CalendarEventCategoryId map to int? fields, while IsNew is
                // unboxed as a bool and must be present.
                foreach (var obj in connection.Query<object[]>(query, queryArguments))
                {
                    yield return new SourceGroupList
                    {
                        GroupListGroup = new SourceGroupListGroup
                        {
                            Id = (int)obj[0],
                            GroupListId = (int)obj[1],
                            GraphNodeId = (int)obj[2],
                            DisplayName = (string)obj[3],
                            SortOrder = (int?)obj[4],
                            Flag = (int?)obj[5],
                            IsNew = (bool)obj[6],
                            CalendarEventCategoryId = (int?)obj[7],
                            InitialId = (string)obj[8]
                        }
                    };
                }
            }
        }

        /// <summary>
        /// Uses the same TimelineId filter as GetActivities, so both agree on which rows belong to
        /// the timeline. The count is taken when this method runs and is not tied to any later
        /// enumeration.
        /// </summary>
        public int CountActivities(int timelineId, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(CountActivities)))
            {
                using (var connection = CreateConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // User may have more timelines and we want count only for targeted timeline

                    var query = $@"SELECT COUNT(*) FROM MT_ACTIVITY WHERE TimelineId = {timelineId}";

                    // COUNT(*) always returns exactly one row, so the scalar is never missing; a
                    // timeline with no activities gives 0.
                    return connection.ExecuteScalar<int>(query);
                }
            }
        }

        /// <summary>
        /// Streams one timeline's activities in StartTime order, each numbered by its position in
        /// that order.
        /// </summary>
        public IEnumerable<SourceActivity> GetActivities(int timelineId, CancellationToken cancellationToken)
        {
            using (var connection = CreateConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // User may have more timelines and we want activities only for targeted timeline
                var query =
                    $@"SELECT ROW_NUMBER() OVER (ORDER BY StartTime) AS RowNumber, ID, StartTime, EndTime, GroupID FROM MT_ACTIVITY WHERE TimelineId = {
                            timelineId
                        } order by StartTime";

                // ROW_NUMBER starts at 1 and follows the same StartTime order as the outer ORDER
                // BY, so the first row yielded has RowNumber 1, the next 2, and so on. Rows with
                // equal StartTime still get distinct numbers. ROW_NUMBER returns a bigint, which
                // is why it is unboxed as long.
                foreach (var obj in connection.Query<object[]>(query))
                {
                    // StartTime and EndTime are long values that DateTimeOffset(long, TimeSpan)
                    // takes as tick counts at zero offset. A stored 36000000000 therefore becomes
                    // one hour after the start of the tick range, since one second is 10000000
                    // ticks.
                    yield return new SourceActivity
                    {
                        RowNumber = (long)obj[0],
                        ActivityId = (int)obj[1],
                        StartTime = new DateTimeOffset((long)obj[2], TimeSpan.Zero),
                        EndTime = new DateTimeOffset((long)obj[3], TimeSpan.Zero),
                        GroupId = (int ?)obj[4]
                    };
                }
            }
        }

        /// <summary>
        /// Only proves that the file opens with the given password. CreateConnection runs Open, and
        /// a failure there, such as a wrong password, reaches the caller as the exception Open
        /// threw.
        /// </summary>
        public void AssertPassword(CancellationToken cancellationToken)
        {
            using (var connection = CreateConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // No check condition - just let SQL throw
            }
        }

        /// <summary>
        /// Streams per-group daily durations for pairs of visible timelines, ordered by the second
        /// timeline's GUID.
        /// </summary>
        public IEnumerable<SourceDbGroupStatistics> GetGroupStatistics(CancellationToken cancellationToken)
        {
            using (var connection = CreateConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // GraphUid is split into two byte ranges. SUBSTRING positions start at 1, so start
                // 0 with length 17 covers positions 1 to 16 (one 16-byte GUID), and start 17 takes
                // the bytes from position 17 on. The first part must match a visible timeline, and
                // the second names the visible timeline returned as TimelineID. CacheParentId
                // picks the group whose GraphKey is returned.
                var query = @"
                    SELECT Group_2.GUID AS TimelineID, MT_GROUP.GraphKey as GroupKey, MT_GRAPH_STATISTICS.DayStartTime AS DayStartTime, MT_GRAPH_STATISTICS.Duration AS Duration
                    FROM MT_TIMELINE AS Timeline INNER JOIN
                        MT_GRAPH_STATISTICS ON Timeline.GUID = SUBSTRING(MT_GRAPH_STATISTICS.GraphUid,0,17) INNER JOIN
                        MT_TIMELINE AS Group_2 ON SUBSTRING(MT_GRAPH_STATISTICS.GraphUid,17,17) = Group_2.GUID INNER JOIN
                        MT_GROUP ON MT_GRAPH_STATISTICS.CacheParentId = MT_GROUP.GUID
                    WHERE Timeline.IsVisible = 1 AND Group_2.IsVisible = 1
                    ORDER BY Group_2.GUID";

                // Only TimelineID, GroupKey, DayStartTime and Duration are read, in that order,
                // matching indexes 0 to 3.
                foreach (var obj in connection.Query<object[]>(query))
                {
                    yield return new SourceDbGroupStatistics
                    {
                        TimelineGuid = new Guid((byte[])obj[0]),
                        GroupKey = (string)obj[1],
                        DayStartTime = (long)obj[2],
                        Duration = (long)obj[3],
                    };
                }
            }
        }

        /// <summary>
        /// Returns at most one MT_TOP_STATISTICS row for each timeline that has a
        /// MT_TIMELINE_STATISTICS row: the most recently modified valid row, kept only if it is
        /// version 2 and its day falls inside the timeline's StartTime to EndTime range. Visibility
        /// is not checked here.
        /// </summary>
        public IEnumerable<SourceDbTopStatistics> GetTopStatistics(CancellationToken cancellationToken)
        {
            using (var connection = CreateConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // CROSS APPLY runs the inner TOP 1 once per timeline and drops timelines for which
                // it finds nothing. The filters reject null or negative durations, zero
                // modification times and durations longer than the day: with DayStartTime 1000 and
                // DayEndTime 5000, a Duration of 4000 passes and 4001 is rejected. The Version and
                // date-range checks come after TOP 1, so when the newest valid row is not version
                // 2 the timeline yields no row instead of an older one.
                var query = @"
SELECT 
t.GUID AS TimelineGuid, 
tStats.DayEndOffset AS TimeZoneOffset, 
stats.DayStartTime AS DayStartTime, 
stats.Duration AS Duration, 
stats.TopGraphs,
stats.CreationTime,
stats.ModificationTime
FROM MT_TIMELINE t
INNER JOIN MT_TIMELINE_STATISTICS tStats ON t.GUID = tStats.GUID
CROSS APPLY (
    SELECT TOP 1
    stats3.Version,
    stats3.DayStartTime,
    stats3.Duration,
    stats3.GraphStats AS TopGraphs,
    stats3.MergeTime AS CreationTime,
    stats3.ModificationTime
    FROM MT_TOP_STATISTICS stats3
    WHERE
        stats3.Duration IS NOT NULL AND
        stats3.ModificationTime IS NOT NULL AND
        stats3.Duration >= 0 AND
        stats3.ModificationTime > 0 AND
        stats3.Duration <= stats3.DayEndTime - stats3.DayStartTime AND
        t.GUID = SUBSTRING(stats3.GraphUid,0,17)
    ORDER BY stats3.ModificationTime DESC) stats
WHERE
stats.Version = 2 AND
stats.DayStartTime >= t.StartTime AND stats.DayStartTime <= t.EndTime
ORDER by t.GUID, stats.DayStartTime
";

                // CreationTime comes from MergeTime and is the only value read as nullable here.
                // TimeZoneOffset is the timeline statistics' DayEndOffset, and TopGraphs is the
                // GraphStats text passed on unchanged.
                foreach (var obj in connection.Query<object[]>(query))
                {
                    yield return new SourceDbTopStatistics
                    {
                        TimelineGuid = new Guid((byte[])obj[0]),
                        TimeZoneOffset = (long)obj[1],
                        DayStartTime = (long)obj[2],
                        Duration = (long)obj[3],
                        TopGraphs = (string)obj[4],
                        CreationTime = (long?)obj[5],
                        ModificationTime = (long)obj[6],
                    };
                }
            }
        }

        /// <summary>
        /// Same query and mapping as GetGroupStatistics plus one condition: LIKE '%-%' keeps only
        /// groups whose GraphKey contains a hyphen somewhere.
        /// </summary>
        public IEnumerable<SourceDbGroupStatisticsGroup> GetGroupStatisticsGroup(CancellationToken cancellationToken)
        {
            using (var connection = CreateConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var query = @"
                    SELECT Group_2.GUID AS TimelineID, MT_GROUP.GraphKey as GroupKey, MT_GRAPH_STATISTICS.DayStartTime AS DayStartTime, MT_GRAPH_STATISTICS.Duration AS Duration
                    FROM MT_TIMELINE AS Timeline INNER JOIN
                        MT_GRAPH_STATISTICS ON Timeline.GUID = SUBSTRING(MT_GRAPH_STATISTICS.GraphUid,0,17) INNER JOIN
                        MT_TIMELINE AS Group_2 ON SUBSTRING(MT_GRAPH_STATISTICS.GraphUid,17,17) = Group_2.GUID INNER JOIN
                        MT_GROUP ON MT_GRAPH_STATISTICS.CacheParentId = MT_GROUP.GUID
                    WHERE Timeline.IsVisible = 1 AND Group_2.IsVisible = 1 AND MT_GROUP.GraphKey LIKE '%-%'
                    ORDER BY Group_2.GUID";

                foreach (var obj in connection.Query<object[]>(query))
                {
                    yield return new SourceDbGroupStatisticsGroup
                    {
                        TimelineGuid = new Guid((byte[])obj[0]),
                        GroupKey = (string)obj[1],
                        DayStartTime = (long)obj[2],
                        Duration = (long)obj[3],
                    };
                }
            }
        }

        /// <summary>
        /// Counterpart of GetTopStatistics over MT_STATISTICS. It gives at most one row per
        /// timeline, the newest valid one, carrying its Graphs and Stats text and its activity time
        /// markers.
        /// </summary>
        public IEnumerable<SourceDbStatistics> GetStatistics(CancellationToken cancellationToken)
        {
            using (var connection = CreateConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The inner query takes TOP 1 by ModificationTime DESC, so the outer Version = 2
                // and StartTime to EndTime checks can only keep or drop that single newest row; an
                // older version 2 row is never used in its place. Timelines without a
                // MT_TIMELINE_STATISTICS row are dropped by the INNER JOIN, and those with no
                // matching statistics row are dropped by the CROSS APPLY.
                var query = @"SELECT
                      t.GUID AS TimelineGuid
                    , tStats.DayEndOffset AS TimeZoneOffset
                    , stats.DayStartTime AS DayStartTime
                    , stats.Duration AS Duration
                    , stats.Graphs
                    , stats.Stats
                    , stats.LastActivityStartTime
                    , stats.FirstActivityStartTime
                    , stats.LastEventAt
                FROM
                    MT_TIMELINE t
                INNER JOIN
                    MT_TIMELINE_STATISTICS tStats ON t.GUID = tStats.GUID
                CROSS APPLY
                    (
                        SELECT TOP 1
                              stats1.Version
                            , DayStartTime
                            , Duration
                            , stats1.Graphs
                            , stats1.Stats
                            , stats1.LastActivityStartTime
                            , stats1.FirstActivityStartTime
                            , stats1.MergeTime AS LastEventAt
                        FROM
                            MT_STATISTICS stats1
                        WHERE
                              stats1.Duration IS NOT NULL
                          AND stats1.ModificationTime IS NOT NULL
                          AND stats1.Duration IS NOT NULL
                          AND stats1.ModificationTime > 0
                          AND stats1.Duration <= stats1.DayEndTime - stats1.DayStartTime
                          AND t.GUID = SUBSTRING(stats1.GraphUid,0,17)
                        ORDER BY
                            stats1.ModificationTime DESC
                    ) stats
                WHERE 
                        stats.Version = 2 
                    AND stats.DayStartTime >= t.StartTime 
                    AND stats.DayStartTime <= t.EndTime
                ORDER BY t.GUID, stats.DayStartTime
                ";
                
                // LastActivityStartTime, FirstActivityStartTime and LastEventAt are read as long?
                // because they may be empty. The other numeric columns are unboxed as long and
                // throw if a value is missing.
                foreach (var obj in connection.Query<object[]>(query))
                {
                    yield return new SourceDbStatistics
                    {
                        TimelineGuid = new Guid((byte[])obj[0]),
                        TimeZoneOffset = (long)obj[1],
                        DayStartTime = (long)obj[2],
                        Duration = (long)obj[3],
                        Graphs = (string)obj[4],
                        Stats = (string)obj[5],
                        LastActivityStartTime = (long?)obj[6],
                        FirstActivityStartTime = (long?)obj[7],
                        LastEventAt = (long?)obj[8],
                    };
                }
            }
        }

        /// <summary>
        /// Matches statistics rows to timelines by a text prefix rather than by the byte ranges the
        /// other statistics queries use. It keeps only hyphenated group keys and has no visibility
        /// filter, and it orders by day first and timeline second.
        /// </summary>
        public IEnumerable<SourceDbStatisticsGroup> GetStatisticsGroups(CancellationToken cancellationToken)
        {
            using (var connection = CreateConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The comma-separated FROM list is a cross join narrowed by the WHERE conditions,
                // so it acts like inner joins. A statistics row appears once for each timeline
                // whose GUID, cast to text, is a prefix of its GraphUid.
                var query = @"
                    SELECT Timeline.GUID AS TimelineID, MT_GROUP.GraphKey as GroupKey, MT_GRAPH_STATISTICS.DayStartTime AS DayStartTime, MT_GRAPH_STATISTICS.Duration AS Duration
                    FROM MT_GRAPH_STATISTICS, MT_TIMELINE as Timeline, MT_GROUP
                    WHERE MT_GRAPH_STATISTICS.GraphUid LIKE CONCAT(CAST(Timeline.GUID AS NVARCHAR), '%')
                    AND CacheParentId = MT_GROUP.GUID
                    AND MT_GROUP.GraphKey LIKE '%-%'
                    ORDER BY DayStartTime, Timeline.GUID";

                foreach (var obj in connection.Query<object[]>(query))
                {
                    yield return new SourceDbStatisticsGroup
                    {
                        TimelineGuid = new Guid((byte[])obj[0]),
                        GroupKey = (string)obj[1],
                        DayStartTime = (long)obj[2],
                        Duration = (long)obj[3],
                    };
                }
            }
        }

        /// <summary>
        /// Streams every MT_TIME_SHEET row with its direct child sheets attached. The top-level
        /// query has no ParentID filter, so child sheets also appear as items of their own, each
        /// with its own children loaded.
        /// </summary>
        public IEnumerable<SourceTimeSheet> GetTimesheets(CancellationToken cancellationToken)
        {
            using (var connection = CreateConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var timeSheetQuery = @"SELECT ID, StartTime, EndTime, Comment, SmallestGraph, NumberOfRecords, IsProtected, NavigateId
                    FROM MT_TIME_SHEET";

                foreach (var obj in connection.Query<object[]>(timeSheetQuery))
                {
                    // The id is kept in a local so that the same value feeds both Id and the
                    // children lookup.
                    var id = (int) obj[0];
                    // Children is materialized with ToList while the parent object is built, so
                    // the nested query on the same connection finishes before the sheet is
                    // yielded; a lazy sequence would run only later, possibly after this method's
                    // connection has been disposed. Only one level is loaded: the children's own
                    // Children lists are left unset.
                    yield return new SourceTimeSheet
                    {
                        Id = id,
                        StartTime = (long) obj[1],
                        EndTime = (long) obj[2],
                        Comment = (string) obj[3],
                        SmallestGraph = (string) obj[4],
                        NumberOfRecords = (int) obj[5],
                        IsProtected = (bool) obj[6],
                        NavigateId = (string) obj[7],
                        Children = Children(id, connection, cancellationToken).ToList()
                    };
                }
            }
        }

        /// <summary>
        /// The sheets whose ParentID is the given id, read on the caller's open connection.
        /// </summary>
        private IEnumerable<SourceTimeSheet> Children(int parentId, SqlCeConnection connection, CancellationToken cancellationToken)
        {
            // No connection is opened here. The caller's connection must still be open when this
            // iterator is enumerated, which GetTimesheets ensures by calling ToList inside its own
            // using block.
            cancellationToken.ThrowIfCancellationRequested();

            var query = @"SELECT ID, StartTime, EndTime, Comment, SmallestGraph, NumberOfRecords, IsProtected, NavigateId
                    FROM MT_TIME_SHEET
                    WHERE ParentID = @parentId";

            // The parameter is bound under the name nameof(parentId) produces, which must match
            // @parentId in the query text, so renaming the method parameter requires renaming the
            // placeholder too.
            foreach (var obj in connection.EnumerateValues(query, new KeyValuePair<string, object>(nameof(parentId), parentId)))
            {
                yield return new SourceTimeSheet
                {
                    Id = (int) obj[0],
                    StartTime = (long) obj[1],
                    EndTime = (long) obj[2],
                    Comment = (string) obj[3],
                    SmallestGraph = (string) obj[4],
                    NumberOfRecords = (int) obj[5],
                    IsProtected = (bool) obj[6],
                    NavigateId = (string) obj[7],
                };
            }
        }

        /// <summary>
        /// Streams every tag shortcut row; the Keystrokes column is stored in the Key property.
        /// </summary>
        public IEnumerable<SourceTagShortcut> GetTagShortcuts(CancellationToken cancellationToken)
        {
            using (var connection = CreateConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var query = @"SELECT ID, Keystrokes, GraphKey FROM MT_TAG_SHORTCUT";

                foreach (var obj in connection.Query<object[]>(query))
                {
                    yield return new SourceTagShortcut
                    {
                        Id = (int)obj[0],
                        Key = (string)obj[1],
                        GraphKey = (string)obj[2],
                    };
                }
            }
        }

        /// <summary>
        /// Reads the pinned-tags JSON document from its key-value row and returns only its
        /// PinnedTags array, or null when the row is absent.
        /// </summary>
        public SourcePinnedTag[] GetPinnedTags(CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(GetPinnedTags)))
            {
                using (var connection = CreateConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var query = @"SELECT Value
                              FROM MT_KEY_VALUE kv
                              WHERE kv.Id = '49A5EB19-C892-4F8D-A53F-4A148814E5F8'";

                    var json = connection.ExecuteScalar<string>(query);
                    if (json == null)
                    {
                        return null;
                    }

                    var pinnedTagsDocument = JsonConvert.DeserializeObject<SourcePinnedTagsDocument>(
                        json,
                        JsonSettings.Default);

                    // The wrapper document is discarded, and callers receive the bare array that
                    // the JSON held for that property.
                    return pinnedTagsDocument.PinnedTags;
                }
            }
        }

        /// <summary>
        /// Same single-document pattern as GetDatabaseSettings with its own key-value row id; null
        /// when the row is absent.
        /// </summary>
        public SourceLastActiveTagController GetLastActiveTagController(CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(GetLastActiveTagController)))
            {
                using (var connection = CreateConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var query = @"SELECT Value
                              FROM MT_KEY_VALUE kv
                              WHERE kv.Id = '4D1765B4-5340-403F-9360-F585B7743E2F'";

                    var json = connection.ExecuteScalar<string>(query);
                    if (json == null)
                    {
                        return null;
                    }

                    return JsonConvert.DeserializeObject<SourceLastActiveTagController>(
                        json,
                        JsonSettings.Default);
                }
            }
        }

        /// <summary>
        /// Same single-document pattern, deserialized into SourceLastStopwatchTag.
        /// </summary>
        public SourceLastStopwatchTag GetLastStopwatchTag(CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(GetLastStopwatchTag)))
            {
                using (var connection = CreateConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var query = @"SELECT Value
                              FROM MT_KEY_VALUE kv
                              WHERE kv.Id = 'FED0BAB4-2D44-4729-8C00-4C0B7121F4BD'";

                    var json = connection.ExecuteScalar<string>(query);
                    if (json == null)
                    {
                        return null;
                    }

                    return JsonConvert.DeserializeObject<SourceLastStopwatchTag>(
                        json,
                        JsonSettings.Default);
                }
            }
        }

        /// <summary>
        /// Same single-document pattern, deserialized into SourceLastTimerDurations.
        /// </summary>
        public SourceLastTimerDurations GetLastTimerDurations(CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(GetLastTimerDurations)))
            {
                using (var connection = CreateConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var query = @"SELECT Value
                              FROM MT_KEY_VALUE kv
                              WHERE kv.Id = '30728b20-1b46-4a18-864f-36192d5b8d1b'";

                    var json = connection.ExecuteScalar<string>(query);
                    if (json == null)
                    {
                        return null;
                    }

                    return JsonConvert.DeserializeObject<SourceLastTimerDurations>(
                        json,
                        JsonSettings.Default);
                }
            }
        }

        /// <summary>
        /// Same single-document pattern, deserialized into SourceLastPomodoroTag.
        /// </summary>
        public SourceLastPomodoroTag GetLastPomodoroTag(CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(GetLastPomodoroTag)))
            {
                using (var connection = CreateConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var query = @"SELECT Value
                              FROM MT_KEY_VALUE kv
                              WHERE kv.Id = '7AE052F2-88BD-4492-B73E-3076D0943864'";
                    var json = connection.ExecuteScalar<string>(query);
                    if (json == null)
                    {
                        return null;
                    }

                    return JsonConvert.DeserializeObject<SourceLastPomodoroTag>(
                        json,
                        JsonSettings.Default);
                }
            }
        }

        /// <summary>
        /// Same single-document pattern, deserialized into SourceRecentSearches.
        /// </summary>
        public SourceRecentSearches GetRecentSearches(CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(GetRecentSearches)))
            {
                using (var connection = CreateConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var query = @"SELECT Value
                              FROM MT_KEY_VALUE kv
                              WHERE kv.Id = '6D707844-87FB-417F-BF91-DD1595235962'";

                    var json = connection.ExecuteScalar<string>(query);
                    if (json == null)
                    {
                        return null;
                    }

                    return JsonConvert.DeserializeObject<SourceRecentSearches>(
                        json,
                        JsonSettings.Default);
                }
            }
        }

        /// <summary>
        /// Same single-document pattern, deserialized into SourceQuickBooksExportSettings.
        /// </summary>
        public SourceQuickBooksExportSettings GetQuickBooksExportSettings(CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(GetQuickBooksExportSettings)))
            {
                using (var connection = CreateConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var query = @"SELECT Value
                              FROM MT_KEY_VALUE kv
                              WHERE kv.Id = 'F0775A32-B3F7-41C8-8518-A3F09927DF45'";

                    var json = connection.ExecuteScalar<string>(query);
                    if (json == null)
                    {
                        return null;
                    }

                    return JsonConvert.DeserializeObject<SourceQuickBooksExportSettings>(
                        json,
                        JsonSettings.Default);
                }
            }
        }

        /// <summary>
        /// Streams each MT_TAG_SOURCE_INSTANCE_SETTINGS row deserialized into a document. A row
        /// whose JSON cannot be parsed throws at that point in the enumeration, after the earlier
        /// rows have already been handed out.
        /// </summary>
        public IEnumerable<SourceTagSourceInstanceDocument>
            GetTagSourceInstanceDocuments(CancellationToken cancellationToken)
        {
            using (var connection = CreateConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var query = @"SELECT Value
                              FROM MT_TAG_SOURCE_INSTANCE_SETTINGS tsi";

                foreach (var obj in connection.Query<string>(query))
                {
                    yield return JsonConvert.DeserializeObject<SourceTagSourceInstanceDocument>(
                        obj,
                        JsonSettings.Default);
                }
            }
        }

        /// <summary>
        /// Same as GetTagSourceInstanceDocuments but over MT_TAG_SOURCE_INSTANCE_CACHE, yielding
        /// cache documents.
        /// </summary>
        public IEnumerable<SourceTagSourceInstanceCacheDocument>
            GetTagSourceInstanceCacheDocuments(CancellationToken cancellationToken)
        {
            using (var connection = CreateConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var query = @"SELECT Value
                              FROM MT_TAG_SOURCE_INSTANCE_CACHE tsi";

                foreach (var obj in connection.Query<string>(query))
                {
                    yield return JsonConvert.DeserializeObject<SourceTagSourceInstanceCacheDocument>(
                        obj,
                        JsonSettings.Default);
                }
            }
        }

        /// <summary>
        /// Streams the MT_CB_SERVER rows. Unlike the other GUID columns in this class,
        /// SelectedTimelineGuid is unboxed straight to Guid?, so that column has to come back as a
        /// Guid value rather than raw bytes.
        /// </summary>
        public IEnumerable<SourceServer> GetServers(CancellationToken cancellationToken)
        {
            using (var connection = CreateConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var query = @"SELECT ID, Url, Key, LastConnectDate, LastTimelineSyncDate, FailCount, Status, SelectedTimelineGuid
                              FROM MT_CB_SERVER";

                foreach (var obj in connection.Query<object[]>(query))
                {
                    yield return new SourceServer
                    {
                        Id = (int)obj[0],
                        Url = (string)obj[1],
                        Key = (string)obj[2],
                        LastConnectDate = (long?)obj[3],
                        LastTimelineSyncDate = (long?)obj[4],
                        FailCount = (int)obj[5],
                        Status = (int)obj[6],
                        SelectedTimelineGuid = (Guid?)obj[7],
                    };
                }
            }
        }

        /// <summary>
        /// Each MT_CB_SERVER_VALUE row holds one JSON server document; this query makes no link to
        /// the MT_CB_SERVER rows that GetServers returns.
        /// </summary>
        public IEnumerable<SourceServerDocument> GetServerDocuments(CancellationToken cancellationToken)
        {
            using (var connection = CreateConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var query = @"SELECT Value
                              FROM MT_CB_SERVER_VALUE";

                foreach (var obj in connection.Query<string>(query))
                {
                    yield return JsonConvert.DeserializeObject<SourceServerDocument>(obj, JsonSettings.Default);
                }
            }
        }

        /// <summary>
        /// Streams the MT_CB_SHARE rows. Guid is unboxed directly as in GetServers, and Timelines
        /// is passed on as the stored string.
        /// </summary>
        public IEnumerable<SourceTimelineShare> GetTimelineShares(CancellationToken cancellationToken)
        {
            using (var connection = CreateConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var query = @"SELECT ID, Guid, ShareKey, PublicKey, DisplayName, Timelines, IsEnabled, LastShareDate, IsUnsupportedServerVersion
                              FROM MT_CB_SHARE";
                
                foreach (var obj in connection.Query<object[]>(query))
                {
                    yield return new SourceTimelineShare
                    {
                        Id = (int)obj[0],
                        Guid = (Guid)obj[1],
                        ShareKey = (string)obj[2],
                        PublicKey = (string)obj[3],
                        DisplayName = (string)obj[4],
                        Timelines = (string)obj[5],
                        IsEnabled = (bool)obj[6],
                        LastShareDate = (long?)obj[7],
                        IsUnsupportedServerVersion = (bool) obj[8],
                    };
                }
            }
        }

        /// <summary>
        /// Streams the MT_FRESHBOOKS_DAILY_PER_PROJECT rows, one JSON document per row.
        /// </summary>
        public IEnumerable<SourceFreshBooksDailyTimeEntryPerProjectDocument>
            GetFreshBooksDailyTimeEntryPerProjectDocuments(CancellationToken cancellationToken)
        {
            using (var connection = CreateConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var query = @"SELECT Value
                              FROM MT_FRESHBOOKS_DAILY_PER_PROJECT";

                foreach (var obj in connection.Query<string>(query))
                {
                    yield return JsonConvert.DeserializeObject<SourceFreshBooksDailyTimeEntryPerProjectDocument>(
                        obj,
                        JsonSettings.Default);
                }
            }
        }

        /// <summary>
        /// Returns the increment value of the named PurchaseSequence row. The profiler label
        /// includes the name, for example GetSequenceValue (X) for a sequence named X, so separate
        /// sequences show up as separate entries.
        /// </summary>
        public int? GetSequenceValue(string sequenceName, CancellationToken cancellationToken)
        {
            using (Profiler.Task($"{nameof(GetSequenceValue)} ({sequenceName})"))
            {
                using (var connection = CreateConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var query = @"SELECT ps.increment 
                                      FROM PurchaseSequence ps
                                      WHERE ps.name = @sequenceName";

                    // The parameter name comes from nameof(sequenceName) and must equal
                    // @sequenceName in the query text.
                    return connection.ExecuteScalar<int?>(
                        query,
                        new KeyValuePair<string, object>(nameof(sequenceName), sequenceName));
                }
            }
        }

        /// <summary>
        /// Creates and opens a new connection that the caller owns and must dispose. Every reader
        /// goes through here, so each call gets its own connection and none is shared between
        /// methods.
        /// </summary>
        private SqlCeConnection CreateConnection(CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(CreateConnection)))
            {
                // Checked before the connection object is created, so a cancelled run never
                // touches the file.
                cancellationToken.ThrowIfCancellationRequested();

                var connection = new SqlCeConnection(_connectionString);
                // If Open fails, for example on a wrong password or an unreadable file, the
                // connection is disposed here because the caller never receives it. The bare throw
                // then rethrows the original exception with its stack trace intact.
                try
                {
                    connection.Open();
                }
                catch
                {
                    connection.Dispose();
                    throw;
                }

                // Returned from inside the profiler scope, so the measured time covers only
                // construction and Open.
                return connection;
            }
        }
    }
}
