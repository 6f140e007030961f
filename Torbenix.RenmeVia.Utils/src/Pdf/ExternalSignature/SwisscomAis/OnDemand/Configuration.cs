/*
 * Settings for on-demand Swisscom AIS signing under the name SwisscomAisOnDemand, adding the
 * required certificate request and the signee name and function used for the stamp.
 */
using Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.SwisscomAis.Static;

namespace Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.SwisscomAis.OnDemand
{
    public class Configuration : ConfigurationBase
    {
        public Configuration() : base("SwisscomAisOnDemand") {}

        public CertificateRequest CertificateRequest { get; set; }

        public string SigneeName { get; set; }

        public string SigneeFunction { get; set; }
    }
}
