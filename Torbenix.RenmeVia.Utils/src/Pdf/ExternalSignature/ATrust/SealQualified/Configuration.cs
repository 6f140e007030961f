using Torbenix.RenmeVia.Utils.Pdf.Models.Signing;

namespace Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.ATrust.SealQualified
{

    /// <summary>
    /// Contains all specific settings for a hosted signature service implementing the A-Trust a.sign Seal Qualified protocol.
    /// </summary>
    public class Configuration : SignatureServiceConfiguration
    {
        /// <summary>
        /// Initializes an instance.
        /// </summary>
        public Configuration() : base("ATrustSealQualified")
        {
        }

        /// <summary>
        /// The authentication certificate (PFX) binary to use for authenticating with the hosted signature service.
        /// Must be provided, either explicitly or when loaded from configuration.
        /// </summary>
        public byte[] AuthenticationCertificateBinary { get; set; }

        /// <summary>
        /// The authentication certificate password to use for authenticating with the hosted signature service.
        /// Must be provided, either explicitly or when loaded from configuration.
        /// </summary>
        public string AuthenticationCertificatePassword { get; set; }

        /// <summary>
        /// The seal certificate (CER) binary to use for document signing via the hosted signature service.
        /// Must be provided, either explicitly or when loaded from configuration.
        /// </summary>
        public byte[] SealCertificateBinary { get; set; }

        /// <summary>
        /// The target URI to use for communication with the hosted signature service.
        /// Optional, set to null to use default for a.sign Seal Qualified (please see fields).
        /// </summary>
        public string ServiceEndpoint { get; set; }

        /// <summary>
        /// If set, use the test system of a.trust at no cost. Only takes effect if ServiceEndpoint is not set.
        /// </summary>
        public bool UseTestService { get; set; }
    }
}
