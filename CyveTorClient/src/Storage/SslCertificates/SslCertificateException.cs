/*
 * Immutable record of a certificate exception, keyed by thumbprint, with a RandomSequence
 * timestamp and the last update time in UTC.
 */
using System;
using CyveTor.Storage;

namespace CyveTor.Client.Storage.SslCertificates
{
    public class SslCertificateException
    {
        public string CertificateThumbprint { get; }
        /// <summary>
        /// A null timestamp makes SslCertificateExceptionDatabase.SaveAsync create the record
        /// instead of updating it.
        /// </summary>
        public RandomSequence Timestamp { get; }
        public DateTime UpdatedUtcTime { get; }

        public SslCertificateException(string certificateThumbprint, RandomSequence timestamp, DateTime updatedUtcTime)
        {
            CertificateThumbprint = certificateThumbprint;
            Timestamp = timestamp;
            UpdatedUtcTime = updatedUtcTime;
        }
    }
}
