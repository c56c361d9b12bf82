/*
 * Streams statistics, statistics groups and timesheets out of the source SQL Server Compact
 * database as lazy sequences, one object per row. Each method opens its own connection inside a
 * profiler scope. Both stay open until the caller finishes or disposes the enumeration, because
 * iterator code runs only as items are pulled. Columns are read by position, so each SELECT list
 * must match the indexes used for it.
 */
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Threading;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Database;
using Oblatix.CyveTor.Shared.Json;
using Oblatix.CyveTor.Shared.Profiling;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Statistics;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Timesheets;
using Newtonsoft.Json;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source
{
    public partial class SourceDatabaseReader
    {
        /// <summary>
        /// Nothing here runs, not even opening the connection, until the first MoveNext. Disposing
        /// the enumerator early runs the using blocks and closes the connection.
        /// </summary>
        public IEnumerable<SourceDbStatistics> EnumerateStatistics(CancellationToken cancellationToken)
        {
            using (Profiler.Task("EnumerateStatistics"))
            using (var connection = CreateConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The column order here fixes values[0] through values[6] below, so reordering the
                // list means updating those indexes. Only TimelineId is read as nullable.
                const string sql = "SELECT StatisticsId, Name, Color, IsVisible, StatisticsType, StatisticsGroupId, TimelineId FROM Statistics";

                foreach (var values in connection.EnumerateValues(sql))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    yield return
                        new SourceDbStatistics
                        {
                            StatisticsId = values[0].AsInt32(),
                            Name = values[1].AsString(),
                            Color = values[2].AsInt32(),
                            IsVisible = values[3].AsBoolean(),
                            StatisticsType = values[4].AsString(),
                            StatisticsGroupId = values[5].AsInt32(),
                            TimelineId = values[6].AsNullableInt32()
                        };
                }
            }
        }

        /// <summary>
        /// Reads the StatisticsGroups table the same way, with a cancellation check before the
        /// query and before each row.
        /// </summary>
        public IEnumerable<SourceDbStatisticsGroup> EnumerateStatisticsGrops(CancellationToken cancellationToken)
        {
            using (Profiler.Task("EnumerateStatisticsGrops"))
            using (var connection = CreateConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // GraphType and TimelineId are the nullable columns. UpdatedTimestamp, at index 6,
                // is read as a 32-bit integer.
                const string sql = "SELECT StatisticsGroupId, Name, DisplayOrder, StatisticsGroupType, GraphType, GroupBy, UpdatedTimestamp, TimelineId FROM StatisticsGroups";

                foreach (var values in connection.EnumerateValues(sql))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    yield return
                        new SourceDbStatisticsGroup
                        {
                            StatisticsGroupId = values[0].AsInt32(),
                            Name = values[1].AsString(),
                            DisplayOrder = values[2].AsInt32(),
                            StatisticsGroupType = values[3].AsInt32(),
                            GraphType = values[4].AsNullableInt32(),
                            GroupBy = values[5].AsInt32(),
                            UpdatedTimestamp = values[6].AsInt32(),
                            TimelineId = values[7].AsNullableInt32()
                        };
                }
            }
        }

        /// <summary>
        /// Each row holds a whole timesheet as JSON in its single Data column, so the model is
        /// built by deserialization rather than by mapping columns.
        /// </summary>
        public IEnumerable<SourceTimeSheet> EnumerateTimesheets(CancellationToken cancellationToken)
        {
            using (Profiler.Task("EnumerateTimesheets"))
            using (var connection = CreateConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                const string sql = "SELECT Data FROM TimeSheets";

                // This loop has no per-row cancellation check, unlike the statistics loops, so a
                // cancel after the query starts is seen only where other code checks the token.
                foreach (var values in connection.EnumerateValues(sql))
                {
                    var jsonData = values[0].AsString();

                    // Malformed JSON makes JsonConvert throw, which ends the enumeration and
                    // disposes the connection.
                    yield return JsonConvert.DeserializeObject<SourceTimeSheet>(jsonData, JsonSettings.Default);
                }
            }
        }
    }
}
