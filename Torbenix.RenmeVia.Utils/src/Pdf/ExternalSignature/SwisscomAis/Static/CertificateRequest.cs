using Newtonsoft.Json;

namespace Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.SwisscomAis.Static
{
    /// <summary>
    /// The on-demand certificate to issue for a signing request (sc:CertificateRequest).
    /// </summary>
    public class CertificateRequest
    {
        /// <summary>
        /// Subject of the certificate to issue, e.g. "cn=Jane Doe,c=CH".
        /// </summary>
        [JsonProperty("sc.DistinguishedName")]
        public string DistinguishedName { get; set; }
    }
}
