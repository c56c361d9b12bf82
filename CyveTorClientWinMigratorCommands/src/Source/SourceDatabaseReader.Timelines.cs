/*
 * Streams timeline and folder rows from a SQL Server Compact database and builds SourceTimeline
 * and SourceFolder objects from each row's columns by position. Every method is an iterator, so
 * its connection from CreateConnection opens on the first MoveNext and stays open until
 * enumeration ends or the enumerator is disposed. The token is checked before the query and again
 * before each row.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Database;
using Oblatix.CyveTor.Shared.Profiling;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.Threading;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source
{
    public partial class SourceDatabaseReader
    {
        public IEnumerable<SourceTimeline> ReadTimelines(CancellationToken cancellationToken)
        {
            using (Profiler.Task(A.c2f8b0d4a4c998183db5285d993e37005.c204b18601a940f2d76b296da36b1f13e(8315)))
            using (SqlCeConnection connection = CreateConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                foreach (object[] values in connection.EnumerateValues(A.c2f8b0d4a4c998183db5285d993e37005.c204b18601a940f2d76b296da36b1f13e(8354)))
                {
                    // Because this check runs per row, cancellation stops the sequence between
                    // rows, after earlier rows have already been yielded.
                    cancellationToken.ThrowIfCancellationRequested();
                    // Columns are read by index, so the query's select list must keep the order of
                    // positions 0 to 8.
                    yield return new SourceTimeline(values[0].AsInt32(), values[1].AsString(), values[2].AsString(), values[3].AsInt32(), values[4].AsString(), values[5].AsString(), values[6].AsString(), values[7].AsInt32(), values[8].AsString());
                }
            }
        }

        public IEnumerable<SourceFolder> EnumerateFolders(int timelineId, CancellationToken cancellationToken)
        {
            using (Profiler.Task(A.c2f8b0d4a4c998183db5285d993e37005.c204b18601a940f2d76b296da36b1f13e(8680)))
            using (SqlCeConnection connection = CreateConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The int id is written as text into the query's placeholder, so an id of 7
                // appears in the SQL as 7.
                string query = string.Format(A.c2f8b0d4a4c998183db5285d993e37005.c204b18601a940f2d76b296da36b1f13e(8715), timelineId);
                foreach (object[] values in connection.EnumerateValues(query))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    yield return new SourceFolder(values[0].AsInt32(), values[1].AsString(), values[2].AsInt32(), values[3].AsString());
                }
            }
        }

        public IEnumerable<SourceFolder> EnumerateFolders(int[] folderListIds, CancellationToken cancellationToken)
        {
            // This passes the same profiler argument as the timeline-id overload, so both
            // overloads are timed under one name.
            using (Profiler.Task(A.c2f8b0d4a4c998183db5285d993e37005.c204b18601a940f2d76b296da36b1f13e(8680)))
            using (SqlCeConnection connection = CreateConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The ids are joined into one string, so an array of 3 and 5 becomes 3 and 5 with
                // the separator between them, ready for the query's placeholder.
                string joinedFolderListIds = string.Join(A.c2f8b0d4a4c998183db5285d993e37005.c204b18601a940f2d76b296da36b1f13e(1605), folderListIds);
                string query = string.Format(A.c2f8b0d4a4c998183db5285d993e37005.c204b18601a940f2d76b296da36b1f13e(8871), joinedFolderListIds);
                foreach (object[] values in connection.EnumerateValues(query))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    yield return new SourceFolder(values[0].AsInt32(), values[1].AsString(), values[2].AsInt32(), values[3].AsString());
                }
            }
        }
    }
}
