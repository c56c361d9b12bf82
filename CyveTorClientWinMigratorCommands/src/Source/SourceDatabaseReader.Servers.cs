/*
 * Reads servers, server documents and timeline shares out of a SQL Server Compact source database
 * as lazy sequences. Each reader opens its own connection inside a profiler task, runs one query
 * and maps each row's columns by position into a source object. Because the methods are iterators,
 * nothing runs until enumeration starts, and the connection stays open until the caller finishes
 * or disposes the enumerator.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.Threading;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Database;
using Oblatix.CyveTor.Shared.Json;
using Oblatix.CyveTor.Shared.Profiling;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Server;
using Newtonsoft.Json;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source
{
    public partial class SourceDatabaseReader
    {
        /// <summary>
        /// Columns map by position, so the query must select, in order: id, URL, username,
        /// password, sync flag and approval type. The last column is cast directly to the enum, so
        /// an integer with no named member becomes an unnamed enum value rather than an error.
        /// </summary>
        public IEnumerable<SourceServer> ReadServers(CancellationToken cancellationToken)
        {
            using (Profiler.Task(A.c2f8b0d4a4c998183db5285d993e37005.c204b18601a940f2d76b296da36b1f13e(12371)))
            using (SqlCeConnection connection = CreateConnection(cancellationToken))
            {
                // Cancellation is checked once after the connection opens, not again between rows.
                cancellationToken.ThrowIfCancellationRequested();
                string query = A.c2f8b0d4a4c998183db5285d993e37005.c204b18601a940f2d76b296da36b1f13e(12418);
                foreach (object[] values in connection.EnumerateValues(query))
                {
                    yield return new SourceServer
                    {
                        ServerId = values[0].AsInt32(),
                        Url = values[1].AsString(),
                        Username = values[2].AsString(),
                        Password = values[3].AsString(),
                        SyncTagsFromServer = values[4].AsBoolean(),
                        ApproveServerTagsType = (ApproveServerTagsType)values[5].AsInt32()
                    };
                }
            }
        }

        public IEnumerable<SourceServerDocument> ReadServerDocuments(CancellationToken cancellationToken)
        {
            using (Profiler.Task(A.c2f8b0d4a4c998183db5285d993e37005.c204b18601a940f2d76b296da36b1f13e(12610)))
            using (SqlCeConnection connection = CreateConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                string query = A.c2f8b0d4a4c998183db5285d993e37005.c204b18601a940f2d76b296da36b1f13e(12673);
                foreach (object[] values in connection.EnumerateValues(query))
                {
                    // Column 0 holds the JSON body. The server id from column 1 is set after
                    // deserialization, so it replaces any id the JSON carried.
                    SourceServerDocument document = JsonConvert.DeserializeObject<SourceServerDocument>(values[0].ToString(), JsonSettings.Default);
                    document.ServerId = values[1].AsInt32();
                    yield return document;
                }
            }
        }

        public IEnumerable<SourceTimelineShare> ReadTimelineShares(CancellationToken cancellationToken)
        {
            using (Profiler.Task(A.c2f8b0d4a4c998183db5285d993e37005.c204b18601a940f2d76b296da36b1f13e(12823)))
            using (SqlCeConnection connection = CreateConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                string query = A.c2f8b0d4a4c998183db5285d993e37005.c204b18601a940f2d76b296da36b1f13e(12872);
                foreach (object[] values in connection.EnumerateValues(query))
                {
                    // The share's own id, timeline id and server id are integers, while the
                    // server-side timeline id and the update key are read as strings.
                    yield return new SourceTimelineShare
                    {
                        TimelineShareId = values[0].AsInt32(),
                        TimelineId = values[1].AsInt32(),
                        ServerId = values[2].AsInt32(),
                        ServerTimelineId = values[3].AsString(),
                        UpdateStateKey = values[4].AsString()
                    };
                }
            }
        }
    }
}
