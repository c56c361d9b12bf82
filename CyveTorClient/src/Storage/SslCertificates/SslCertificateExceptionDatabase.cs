/*
 * Keeps SSL certificate exceptions as documents in a DocumentDatabase, converting through
 * SslCertificateExceptionDto in both directions. The constructor registers the DTO's document
 * configuration, so the database knows the document type before GetAsync or SaveAsync touch it.
 * Both calls run inside profiler tasks named after the operation.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Profiling;
using CyveTor.Storage;
using Shared.Storage.DocumentDb;

namespace CyveTor.Client.Storage.SslCertificates
{
    public class SslCertificateExceptionDatabase : ISslCertificateExceptionDatabase
    {
        private readonly DocumentDatabase _documentDatabase;

        public SslCertificateExceptionDatabase(DocumentDatabase documentDatabase)
        {
            _documentDatabase = documentDatabase;
            // Documents are typed "SslCertificateException" and keyed by thumbprint, with no
            // sequence. The timestamp is left out of serialization and computed by parsing the
            // stored value and taking its Next. The metadata callback copies the document id,
            // timestamp and update time back onto the DTO.
            _documentDatabase.Configure<SslCertificateExceptionDto>(
                DocumentConfiguration.Create<SslCertificateExceptionDto>()
                    .SetDocumentType("SslCertificateException")
                    .SetId(c => c.CertificateThumbprint, false)
                    .DisableSequence()
                    .SetComputedTimestamp(
                        c => c.Timestamp,
                        t => RandomSequence.Parse(t).Next().Format())
                    .DoNotSerialize(t => t.Timestamp)
                    .SetUpdatedUtcTime(t => t.UpdatedUtcTime, false)
                    .SetUpdateDocumentMetadata(
                        (ct, dm) =>
                        {
                            ct.CertificateThumbprint = dm.Id;
                            ct.Timestamp = dm.Timestamp;
                            ct.UpdatedUtcTime = dm.UpdatedUtcTime;
                            return ct;
                        }));
        }

        public async Task<SslCertificateException> GetAsync(string certificateThumbprint, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SslCertificateExceptionDatabase.Get"))
            {
                // Queries by the single thumbprint. SingleOrDefault returns null when nothing
                // matches and throws if more than one document comes back.
                return (await _documentDatabase.GetAsync<SslCertificateExceptionDto>(DocumentQuery.All.WithIds(certificateThumbprint), cancellationToken).ConfigureAwait(false))
                    .Select(c => c.CreateSslCertificateException())
                    .SingleOrDefault();
            }
        }

        public async Task<SslCertificateException> SaveAsync(SslCertificateException sslCertificateException, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SslCertificateExceptionDatabase.Save"))
            {
                var dtoToSave = SslCertificateExceptionDto.CreateFromSslCertificateException(sslCertificateException);

                // A null timestamp selects CreateAsync, and any other value selects UpdateAsync.
                // The saved DTO is converted back, so the caller receives the timestamp and update
                // time set by the database.
                var savedDto = sslCertificateException.Timestamp == null
                    ? await _documentDatabase.CreateAsync(dtoToSave, cancellationToken).ConfigureAwait(false)
                    : await _documentDatabase.UpdateAsync(dtoToSave, cancellationToken).ConfigureAwait(false);

                return savedDto.CreateSslCertificateException();
            }
        }
    }
}
