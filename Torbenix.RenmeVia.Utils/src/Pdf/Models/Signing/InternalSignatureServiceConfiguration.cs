/*
 * Configuration for the service named Internal, adding a signing certificate and an LTV flag to
 * the base.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace Torbenix.RenmeVia.Utils.Pdf.Models.Signing
{
    public class InternalSignatureServiceConfiguration : SignatureServiceConfiguration, IDisposable
    {
        public InternalSignatureServiceConfiguration() : base("Internal") { }
        public X509Certificate2 SigningCertificate { get; set; }
        public bool AddLtvData { get; set; }

        /// <summary>
        /// Disposes the base's encryption certificate first, then the signing one; a repeat call
        /// finds both null.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            SigningCertificate?.Dispose();
            SigningCertificate = null;
        }
    }
}
