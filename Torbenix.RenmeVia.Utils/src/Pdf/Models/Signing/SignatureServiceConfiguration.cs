/*
 * Base for signature service settings: a required service name and an optional encryption
 * certificate that Dispose releases.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace Torbenix.RenmeVia.Utils.Pdf.Models.Signing
{
    public abstract class SignatureServiceConfiguration : IDisposable
    {
        public string ServiceName { get; }
        public X509Certificate2 EncryptionCertificate { get; set; }

        public SignatureServiceConfiguration(string serviceName)
        {
            // A null, empty or whitespace name is rejected with ArgumentNullException.
            if (string.IsNullOrWhiteSpace(serviceName))
            {
                throw new ArgumentNullException(nameof(ServiceName));
            }

            ServiceName = serviceName;
        }

        /// <summary>
        /// Virtual so subclasses can release their own certificates after calling this.
        /// </summary>
        public virtual void Dispose()
        {
            EncryptionCertificate?.Dispose();
            EncryptionCertificate = null;
        }
    }
}
