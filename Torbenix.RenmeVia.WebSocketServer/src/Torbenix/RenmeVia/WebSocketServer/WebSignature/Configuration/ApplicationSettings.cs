using System.Configuration;
using Torbenix.RenmeVia.Utils.Configuration;

namespace Torbenix.RenmeVia.WebSocketServer.WebSignature.Configuration
{
    /// <summary>
    /// The server's section group in App.config; each section is read by its property name.
    /// </summary>
    public class ApplicationSettings : ConfigurationSectionGroup
    {
        public const string GROUP_NAME = "torbenix.renmeVia";

        [ConfigurationProperty("webSignatureSocketServer", IsRequired = true)]
        public WebSignatureSocketServerConfiguration WebSignatureSocketServer
        {
            get { return this.GetSection<WebSignatureSocketServerConfiguration>(); }
        }
    }
}
