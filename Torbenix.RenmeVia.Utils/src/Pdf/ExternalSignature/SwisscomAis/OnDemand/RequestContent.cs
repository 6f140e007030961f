/*
 * Builds the on-demand sign request body. It takes the shared content for the given hashes and
 * claimed identity and adds a required certificate request. It also adds four profiles: batch
 * processing, on-demand certificate, asynchronous processing and redirect.
 */
using System;
using System.Collections.Generic;
using Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.SwisscomAis.Static;
using Torbenix.RenmeVia.Utils.Pdf.Models.General;

namespace Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.SwisscomAis.OnDemand
{
    public class RequestContent : CommonRequestContent
    {
        // JSON is camel-cased with un-prefixed attribute names
        // SOAP is upper-camel-cased with prefixed attribute names
        public RequestContent(IList<string> bytesToSignBase64, string claimedIdentityName, CertificateRequest certificateRequest) : base(bytesToSignBase64, claimedIdentityName) 
        {
            // A null certificate request throws ArgumentNullException here, before any profile is
            // added, so a request without one is never built.
            SignRequest.OptionalInputs.CertificateRequest = certificateRequest ?? throw new ArgumentNullException("certificateRequest", "Parameter must not be null when using Swisscom AIS on-demand signing!");
            // <sc:AdditionalProfile>http://ais.swisscom.ch/1.0/profiles/batchprocessing</sc:AdditionalProfile>
            AddAdditionalProfile("http://ais.swisscom.ch/1.0/profiles/batchprocessing");
            // <sc:AdditionalProfile>http://ais.swisscom.ch/1.0/profiles/ondemandcertificate</sc:AdditionalProfile>
            AddAdditionalProfile("http://ais.swisscom.ch/1.0/profiles/ondemandcertificate");
            // <sc:AdditionalProfile>urn:oasis:names:tc:dss:1.0:profiles:asynchronousprocessing</sc:AdditionalProfile>
            AddAdditionalProfile("urn:oasis:names:tc:dss:1.0:profiles:asynchronousprocessing");
            // <sc:AdditionalProfile>http://ais.swisscom.ch/1.1/profiles/redirect</sc:AdditionalProfile>
            AddAdditionalProfile("http://ais.swisscom.ch/1.1/profiles/redirect");
        }
    }
}
