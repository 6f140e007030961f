using System.Collections.Generic;

namespace Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.SwisscomAis.Static
{
    /// <summary>
    /// Request body for static signing: batch processing plus the timestamping profile, and no
    /// certificate request.
    /// </summary>
    public class RequestContent : CommonRequestContent
    {
        // JSON is camel-cased with un-prefixed attribute names
        // SOAP is upper-camel-cased with prefixed attribute names
        public RequestContent(IList<string> bytesToSignBase64, string claimedIdentityName) : base(bytesToSignBase64, claimedIdentityName)
        {
            // <sc:AdditionalProfile>http://ais.swisscom.ch/1.0/profiles/batchprocessing</sc:AdditionalProfile>
            AddAdditionalProfile("http://ais.swisscom.ch/1.0/profiles/batchprocessing");
            // URI to intentionally select generic profile with chained timestamp for document archiving
            // <sc:AdditionalProfile>urn:oasis:names:tc:dss:1.0:profiles:timestamping</sc:AdditionalProfile>
            AddAdditionalProfile("urn:oasis:names:tc:dss:1.0:profiles:timestamping");
        }
    }
}
