/*
 * Streams the FreshBooks daily time-entry documents stored in the source database. One query reads
 * every row of FreshBooksSlotsDocuments, the JSON column is deserialized with the shared settings,
 * and the two index columns are copied onto each result. Because the method is an iterator, the
 * connection stays open until enumeration finishes or the caller disposes the enumerator.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Database;
using Oblatix.CyveTor.Shared.Json;
using Oblatix.CyveTor.Shared.Profiling;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Plugins.FreshBooks;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.IO;
using System.Threading;
using File=System.IO.File;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source
{
    public partial class SourceDatabaseReader
    {
        public IEnumerable<SourceFreshBooksDailyTimeEntryPerProjectDocument> ReadFreshBooksClientSlotsPerTaskSlots(CancellationToken cancellationToken)
        {
            using (Profiler.Task("Read freshbooks data"))
            {
                using (SqlCeConnection timelineConnection = CreateConnection(cancellationToken))
                {
                    // The token is checked once here, before the query; the loop below does not
                    // check it again.
                    cancellationToken.ThrowIfCancellationRequested();

                    string query = "select FreshBooksDailyTimeEntryPerProjectDocument, Index1, Index2 from FreshBooksSlotsDocuments";

                    foreach (var item in timelineConnection.EnumerateValues(query))
                    {
                        string json = item[0].AsString();

                        SourceFreshBooksDailyTimeEntryPerProjectDocument document = JsonConvert.DeserializeObject<SourceFreshBooksDailyTimeEntryPerProjectDocument>(json, JsonSettings.Default);
                        // Index1 and Index2 come from their own columns and replace any values the
                        // JSON carried.
                        document.Index1 = item[1].AsString();
                        document.Index2 = item[2].AsString();

                        yield return document;
                    }
                }
            }
        }
    }
}
