using Org.BouncyCastle.X509;

namespace Torbenix.RenmeVia.Utils.Pdf.Models.General
{
    /// <summary>
    /// Encapsulation of the information of an X509 certificate.
    /// </summary>
    public class X509CertificateDetails
    {
        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="certificate">The X509 certificate instance.</param>
        public X509CertificateDetails(X509Certificate certificate)
        {
            Version = certificate.Version;
            // The serial number is kept as a string because certificate serial numbers can exceed
            // the range of the built-in integer types.
            SerialNumber = certificate.SerialNumber.ToString();
            // The issuer and subject are broken down into separate attributes once, at
            // construction time.
            IssuerDN = new X509NameDetails(certificate.IssuerDN);
            SubjectDN = new X509NameDetails(certificate.SubjectDN);
            NotBefore = certificate.NotBefore;
            NotAfter = certificate.NotAfter;
        }

        /// <summary>
        /// Standard certificate version.
        /// </summary>
        public int Version { get; }

        /// <summary>
        /// Serial number of the certificate.
        /// </summary>
        public string SerialNumber { get; }

        /// <summary>
        /// Issuer encapsulation.
        /// </summary>
        public X509NameDetails IssuerDN { get; }

        /// <summary>
        /// Subject encapsulation.
        /// </summary>
        public X509NameDetails SubjectDN { get; }

        /// <summary>
        /// Lower bound of the usage validity.
        /// </summary>
        public System.DateTime NotBefore { get; }

        /// <summary>
        /// Upper bound of the usage validity.
        /// </summary>
        public System.DateTime NotAfter { get; }
    }
}
