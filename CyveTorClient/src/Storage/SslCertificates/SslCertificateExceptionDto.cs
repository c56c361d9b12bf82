/*
 * Serializable form of SslCertificateException that stores the RandomSequence timestamp as its
 * formatted string and converts in both directions.
 */
using System;
using CyveTor.Storage;

namespace CyveTor.Client.Storage.SslCertificates
{
    public class SslCertificateExceptionDto
    {
        public string CertificateThumbprint { get; set; }
        public string Timestamp { get; set; }
        public DateTime UpdatedUtcTime { get; set; }

        /// <summary>
        /// Timestamp goes through RandomSequence.Parse, so it is expected in the form
        /// RandomSequence.Format writes.
        /// </summary>
        public SslCertificateException CreateSslCertificateException()
        {
            return new SslCertificateException(
                CertificateThumbprint,
                RandomSequence.Parse(Timestamp),
                UpdatedUtcTime);
        }

        /// <summary>
        /// Returns null for null input. A null Timestamp stays null instead of being formatted.
        /// </summary>
        public static SslCertificateExceptionDto CreateFromSslCertificateException(SslCertificateException sslCertificateException)
        {
            return sslCertificateException == null
                ? null
                : new SslCertificateExceptionDto
                {
                    CertificateThumbprint = sslCertificateException.CertificateThumbprint,
                    Timestamp = sslCertificateException.Timestamp?.Format(),
                    UpdatedUtcTime = sslCertificateException.UpdatedUtcTime,
                };
        }
    }
}
