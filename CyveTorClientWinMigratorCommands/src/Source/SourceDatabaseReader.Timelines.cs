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
            using (Profiler.Task(A.c2f8b0d4a4c998183db5285d993e37005.c204b18601a940f2d76b296da36b1f13e(8315), null))
            using (SqlCeConnection sqlCeConnection = CreateConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                foreach (object[] array in ((IDbConnection)sqlCeConnection).EnumerateValues(A.c2f8b0d4a4c998183db5285d993e37005.c204b18601a940f2d76b296da36b1f13e(8354), new KeyValuePair<string, object>[0]))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    yield return new SourceTimeline(array[0].AsInt32(), array[1].AsString(null), array[2].AsString(null), array[3].AsInt32(), array[4].AsString(null), array[5].AsString(null), array[6].AsString(null), array[7].AsInt32(), array[8].AsString(null));
                }
            }
            yield break;
        }

        public IEnumerable<SourceFolder> EnumerateFolders(int timelineId, CancellationToken cancellationToken)
        {
            using (Profiler.Task(A.c2f8b0d4a4c998183db5285d993e37005.c204b18601a940f2d76b296da36b1f13e(8680), null))
            using (SqlCeConnection sqlCeConnection = CreateConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                string query = string.Format(A.c2f8b0d4a4c998183db5285d993e37005.c204b18601a940f2d76b296da36b1f13e(8715), timelineId);
                foreach (object[] array in ((IDbConnection)sqlCeConnection).EnumerateValues(query, new KeyValuePair<string, object>[0]))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    yield return new SourceFolder(array[0].AsInt32(), array[1].AsString(null), array[2].AsInt32(), array[3].AsString(null));
                }
            }
            yield break;
        }

        public IEnumerable<SourceFolder> EnumerateFolders(int[] folderListIds, CancellationToken cancellationToken)
        {
            using (Profiler.Task(A.c2f8b0d4a4c998183db5285d993e37005.c204b18601a940f2d76b296da36b1f13e(8680), null))
            using (SqlCeConnection sqlCeConnection = CreateConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                string arg = string.Join(A.c2f8b0d4a4c998183db5285d993e37005.c204b18601a940f2d76b296da36b1f13e(1605), (IEnumerable<int>)folderListIds);
                string query = string.Format(A.c2f8b0d4a4c998183db5285d993e37005.c204b18601a940f2d76b296da36b1f13e(8871), arg);
                foreach (object[] array in ((IDbConnection)sqlCeConnection).EnumerateValues(query, new KeyValuePair<string, object>[0]))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    yield return new SourceFolder(array[0].AsInt32(), array[1].AsString(null), array[2].AsInt32(), array[3].AsString(null));
                }
            }
            yield break;
        }
    }
}
