/*
 * Looks up rows for a given list of ids or keys by building an IN clause from the values, and
 * turns each row into a SourceGroup or SourceFolder by column position. Each method is a lazy
 * iterator with its own connection and profiler scope, opened when enumeration starts and kept
 * until it ends or the enumerator is disposed. Each checks cancellation after opening and again
 * before every row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Database;
using Oblatix.CyveTor.Shared.Profiling;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source
{
    public partial class SourceDatabaseReader
    {
        public IEnumerable<SourceGroup> ReadGroups(int[] groupIds, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SourceDatabaseReader.ReadGroups"))
            using (var conn = CreateConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The integer ids are joined as they are: ids 3 and 7 give WHERE Id IN (3, 7).
                var sql = $" SELECT * " +
                          $" FROM Activities" +
                          $" WHERE Id IN ({string.Join(", ", groupIds)})";

                foreach (var values in conn.EnumerateValues(sql))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // SELECT * is read by position, so this mapping depends on the table's column
                    // order: columns 3 and 4 are read as byte arrays, 5 as a nullable int, and 8
                    // and 9 as booleans.
                    yield return new SourceGroup(values[0].AsInt32(), values[1].AsString(),
                        values[2].AsInt32(), values[3].AsByteArray(), values[4].AsByteArray(), values[5].AsNullableInt32(),
                        values[6].AsString(), values[7].AsString(), values[8].AsBoolean(), values[9].AsBoolean());
                }
            }
        }

        public IEnumerable<SourceFolder> ReadFolders(string[] groupKeys, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SourceDatabaseReader.ReadFolders"))
            using (var conn = CreateConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Each key is quoted with its single quotes doubled, and a null key is sent as an
                // empty string: keys a'b and null give ClientKey IN ('a''b', '').
                var sql = " SELECT PropertyValue, PropertyValue2, PropertyValue3, PropertyValue4" +
                          " FROM GeneralSettings" +
                          $" WHERE ClientKey IN ({string.Join(", ", groupKeys.Select(k => "'" + (k ?? string.Empty).Replace("'", "''") + "'"))})";

                foreach (var values in conn.EnumerateValues(sql))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // PropertyValue and PropertyValue3 must hold integers; the second and fourth
                    // columns are read as strings.
                    yield return new SourceFolder(values[0].AsInt32(), values[1].AsString(),
                        values[2].AsInt32(), values[3].AsString());
                }
            }
        }

        /// <summary>
        /// Same as the id overload, but matches on Key, with keys quoted as in ReadFolders.
        /// </summary>
        public IEnumerable<SourceGroup> ReadGroups(string[] groupKeys, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SourceDatabaseReader.ReadGroups"))
            using (var conn = CreateConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var sql = $" SELECT * " +
                          $" FROM Activities" +
                          $" WHERE Key IN ({string.Join(", ", groupKeys.Select(k => "'" + (k ?? string.Empty).Replace("'", "''") + "'"))})";

                foreach (var values in conn.EnumerateValues(sql))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    yield return new SourceGroup(values[0].AsInt32(), values[1].AsString(),
                        values[2].AsInt32(), values[3].AsByteArray(), values[4].AsByteArray(), values[5].AsNullableInt32(),
                        values[6].AsString(), values[7].AsString(), values[8].AsBoolean(), values[9].AsBoolean());
                }
            }
        }
    }
}
