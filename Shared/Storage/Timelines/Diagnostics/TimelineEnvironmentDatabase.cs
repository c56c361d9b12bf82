/*
 * Stores each timeline's home environment id as one document per timeline key in the shared
 * document database. Writes first read the current entry, then create it or update it.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.SystemInformation;
using Shared.Storage.DocumentDb;

namespace Shared.Storage.Timelines.Diagnostics
{
    /// <summary>The home environment of each local timeline, kept in a <see cref="DocumentDatabase"/>.</summary>
    public class TimelineEnvironmentDatabase
    {
        private readonly DocumentDatabase _documentDatabase;

        public TimelineEnvironmentDatabase(DocumentDatabase documentDatabase)
        {
            _documentDatabase = documentDatabase;
            // The key is serialized as the document id, and with no sequence CreateAsync takes the
            // id from TimelineKey instead of numbering it.
            _documentDatabase.Configure(
                DocumentConfiguration.Create<TimelineEnvironmentDto>()
                    .SetId(c => c.TimelineKey, true)
                    .DisableSequence());
        }

        public async Task<SystemEnvironment?> GetHomeEnvironmentAsync(string timelineKey, CancellationToken cancellationToken)
        {
            // At most one row can match, since type and id form the table's primary key, so
            // SingleOrDefault cannot find duplicates.
            var dto = (await _documentDatabase.GetAsync<TimelineEnvironmentDto>(DocumentQuery.All.WithIds(timelineKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
            return dto == null ? null : new SystemEnvironment(dto.HomeEnvironmentId);
        }

        public async Task SetHomeEnvironmentAsync(string timelineKey, SystemEnvironment homeEnvironment, CancellationToken cancellationToken)
        {
            var dto = new TimelineEnvironmentDto { TimelineKey = timelineKey, HomeEnvironmentId = homeEnvironment.EnvironmentId };
            if (await GetHomeEnvironmentAsync(timelineKey, cancellationToken).ConfigureAwait(false) == null)
            {
                await _documentDatabase.CreateAsync(dto, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // No timestamp is configured, so this update is not checked against the stored
                // version and simply replaces it.
                await _documentDatabase.UpdateAsync(dto, cancellationToken).ConfigureAwait(false);
            }
        }

        private class TimelineEnvironmentDto
        {
            public string TimelineKey { get; set; } = null!;
            public string HomeEnvironmentId { get; set; } = null!;
        }
    }
}
