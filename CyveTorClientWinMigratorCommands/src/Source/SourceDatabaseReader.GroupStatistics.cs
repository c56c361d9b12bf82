/*
 * Reads three statistics tables from the source SQL Server Compact database and streams each row
 * as a typed record. Each method is a lazy iterator: its profiler scope and connection open only
 * when the caller starts enumerating, and both are disposed when enumeration ends, breaks or
 * throws. Cancellation is checked once before the query and again before each row is produced.
 */
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Threading;
using Oblatix.CyveTor.Shared.Database;
using Oblatix.CyveTor.Shared.Profiling;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Statistics;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source
{
    /// <summary>
    /// Synchronous database reading.
    /// </summary>
    public partial class SourceDatabaseReader
    {
        /// <summary>
        /// Yields one record per TopStatistics row. The indices into values follow the SELECT
        /// column order, so reordering the columns means changing both. FolderId is read as a
        /// nullable int, so a NULL folder comes through as null.
        /// </summary>
        public IEnumerable<SourceDbTopStatistics> TopStatisticses(CancellationToken cancellationToken)
        {
            using (Profiler.Task("SourceDatabaseReader.GroupStatistics"))
            using (var connection = CreateConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var sql = @"SELECT
  ST_TopID,
  ST_TopCount,
  ST_TopType,
  ST_FolderID
FROM TopStatistics";
                foreach (var values in connection.EnumerateValues(sql))
                {
                    // Checking here lets a long read stop between rows, with
                    // OperationCanceledException thrown out of the caller's foreach.
                    cancellationToken.ThrowIfCancellationRequested();
                    yield return new SourceDbTopStatistics
                    {
                        TopStatisticsId = values[0].AsInt32(),
                        TopCount = values[1].AsInt32(),
                        TopType = values[2].AsString(),
                        FolderId = values[3].AsNullableInt32(),
                    };
                }
            }
        }

        /// <summary>
        /// Maps each GroupStatistics row by SELECT position to its id plus Operator and
        /// MatchingRules, both read as strings.
        /// </summary>
        public IEnumerable<SourceDbGroupStatistics> GroupStatisticses(CancellationToken cancellationToken)
        {
            using (Profiler.Task("SourceDatabaseReader.GroupStatistics"))
            using (var connection = CreateConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var sql = @"SELECT
  GS_Id,
  [GS_Operator],
  GS_MatchingRules
FROM GroupStatistics";
                foreach (var values in connection.EnumerateValues(sql))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    yield return new SourceDbGroupStatistics
                    {
                        GroupStatisticsId = values[0].AsInt32(),
                        Operator = values[1].AsString(),
                        MatchingRules = values[2].AsString(),
                    };
                }
            }
        }

        /// <summary>
        /// GSG_Gs_ID is read into GroupStatisticsId as a required int. GroupId and FolderId may
        /// each be NULL and come through as null.
        /// </summary>
        public IEnumerable<SourceDbGroupStatisticsGroup> GroupStatisticsGroups(CancellationToken cancellationToken)
        {
            using (Profiler.Task("SourceDatabaseReader.GroupStatisticsGroup"))
            using (var connection = CreateConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var sql = @"SELECT
  GSG_ID,
  GSG_Gs_ID,
  GSG_GroupID,
  GSG_FolderID
FROM GroupStatisticsGroups";
                foreach (var values in connection.EnumerateValues(sql))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    yield return new SourceDbGroupStatisticsGroup
                    {
                        GroupStatisticsGroupId = values[0].AsInt32(),
                        GroupStatisticsId = values[1].AsInt32(),
                        GroupId = values[2].AsNullableInt32(),
                        FolderId = values[3].AsNullableInt32(),
                    };
                }
            }
        }
    }
}
