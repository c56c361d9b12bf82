/*
 * Lazily reads tag shortcuts, tag source instances and their cache entries from the SQL CE source
 * database and deserializes each stored JSON document with the shared settings. Each reader opens
 * its own connection, and because they are iterators no query runs until the caller starts
 * enumerating. The connection and profiler scope stay open until enumeration completes or the
 * enumerator is disposed.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Database;
using Oblatix.CyveTor.Shared.Json;
using Oblatix.CyveTor.Shared.Profiling;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Server;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.TagShortcuts;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.TagSource;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source
{
  public partial class SourceDatabaseReader
  {
    /// <summary>
    /// Yields one shortcut per KeyValue row in the 'ClientTagSpeedKeys' section, parsed from the
    /// single selected value column.
    /// </summary>
    private IEnumerable<SourceTagShortcut> EnumerateTagShortcuts(
      CancellationToken cancellationToken)
    {
      // The profiler scope wraps the whole iteration, so its timing also includes whatever the
      // consumer does between yields.
      using (Profiler.Task("Read tagShortcuts from source database"))
      {
        using (SqlCeConnection connection = CreateConnection(cancellationToken))
        {
          // Cancellation is checked once, before the query runs; it is not checked again between
          // rows.
          cancellationToken.ThrowIfCancellationRequested();
          string sql = "SELECT value from KeyValue where section = 'ClientTagSpeedKeys'";
          foreach (object[] values in connection.EnumerateValues(sql))
          {
            yield return JsonConvert.DeserializeObject<SourceTagShortcut>(values[0].AsString(), JsonSettings.Default);
          }
        }
      }
    }

    private IEnumerable<SourceTagSourceInstanceDocument> EnumerateTagSourceInstanceDocuments(
      CancellationToken cancellationToken)
    {
      using (Profiler.Task("Read tagSourceInstanceDocuments from source database"))
      {
        using (SqlCeConnection connection = CreateConnection(cancellationToken))
        {
          cancellationToken.ThrowIfCancellationRequested();
          // Soft-deleted instances are excluded by the IsDeleted filter.
          string sql = "SELECT Document, DocumentId FROM TagSourceInstance WHERE IsDeleted = 0";
          foreach (object[] values in connection.EnumerateValues(sql))
          {
            SourceTagSourceInstanceDocument document = JsonConvert.DeserializeObject<SourceTagSourceInstanceDocument>(values[0].AsString(), JsonSettings.Default);
            // Assigned after deserialization, so the column value replaces any DocumentId carried
            // in the JSON; index 1 follows the SELECT column order.
            document.DocumentId = values[1].AsInt32();
            yield return document;
          }
        }
      }
    }

    private IEnumerable<SourceTagSourceInstanceCacheDocument> EnumerateTagSourceInstanceCacheDocuments(
      CancellationToken cancellationToken)
    {
      using (Profiler.Task("Read tagSourceInstanceCacheDocuments from source database"))
      {
        using (SqlCeConnection connection = CreateConnection(cancellationToken))
        {
          cancellationToken.ThrowIfCancellationRequested();
          // Unlike the instance query, this one has no IsDeleted filter, so every cache row is
          // returned.
          string sql = "SELECT Document, TagSourceInstanceId FROM TagSourceInstanceCache";
          foreach (object[] values in connection.EnumerateValues(sql))
          {
            SourceTagSourceInstanceCacheDocument instanceCacheDocument = JsonConvert.DeserializeObject<SourceTagSourceInstanceCacheDocument>(values[0].ToString(), JsonSettings.Default);
            // The id comes from the row, not the JSON, and overwrites any deserialized value.
            instanceCacheDocument.TagSourceInstanceId = values[1].AsInt32();
            yield return instanceCacheDocument;
          }
        }
      }
    }
  }
}
