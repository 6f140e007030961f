/*
 * Configuration element for PDF signing options: two optional strings and a flag. Each accessor
 * passes its PascalCase name to the base class's ReadSetting and WriteSetting helpers.
 */
using System.Configuration;
using Torbenix.RenmeVia.Utils.Configuration;

namespace Torbenix.RenmeVia.WebSocketServer.WebSignature.Configuration
{
    public class PdfSigningSettings : ConfigurationElementBase
    {
        /// <summary>
        /// The default is null, so code reading this value must handle the case where no filter is
        /// configured.
        /// </summary>
        [ConfigurationProperty("certificateFilterString", DefaultValue = null, IsRequired = false)]
        public string CertificateFilterString
        {
            get { return ReadSetting<string>("CertificateFilterString"); }
            set { WriteSetting(value, "CertificateFilterString"); }
        }

        [ConfigurationProperty("excludedCertificateAlgorithms", DefaultValue = null, IsRequired = false)]
        public string ExcludedCertificateAlgorithms
        {
            get { return ReadSetting<string>("ExcludedCertificateAlgorithms"); }
            set { WriteSetting(value, "ExcludedCertificateAlgorithms"); }
        }

        /// <summary>
        /// Defaults to false, so the flag stays off when the attribute is absent.
        /// </summary>
        [ConfigurationProperty("externalTpmSigning", DefaultValue = false, IsRequired = false)]
        public bool ExternalTpmSigning
        {
            get { return ReadSetting<bool>("ExternalTpmSigning"); }
            set { WriteSetting(value, "ExternalTpmSigning"); }
        }
    }
}
