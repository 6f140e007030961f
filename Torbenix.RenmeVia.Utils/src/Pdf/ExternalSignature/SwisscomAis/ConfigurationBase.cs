using System.Security.Cryptography.X509Certificates;
using Torbenix.RenmeVia.Utils.Pdf.Models.Signing;

namespace Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.SwisscomAis
{
    /// <summary>
    /// Settings shared by the static and on-demand Swisscom AIS modes: who signs, how the client authenticates,
    /// and where the service is.
    /// </summary>
    public abstract class ConfigurationBase : SignatureServiceConfiguration
    {
        public const string DEFAULT_SERVICE_BASE_URL = "https://ais.swisscom.com/AIS-Server/rs/v1.0";

        protected ConfigurationBase(string serviceName) : base(serviceName) {}

        /// <summary>
        /// The ClaimedIdentity name ("customer:key") under which the service signs.
        /// </summary>
        public string ClaimedIdentityName { get; set; }

        /// <summary>
        /// Client certificate with private key for the TLS client authentication.
        /// </summary>
        public X509Certificate2 ClientCertificate { get; set; }

        /// <summary>
        /// Base URL of the service's REST interface; "/sign" and "/pending" are appended.
        /// </summary>
        public string ServiceBaseUrl { get; set; } = DEFAULT_SERVICE_BASE_URL;

        /// <summary>
        /// Optional certificate (the server's own or the CA that issued it) trusted for the server's TLS certificate
        /// besides the system's trusted roots.
        /// </summary>
        public X509Certificate2 TrustedServerCertificate { get; set; }
    }
}
