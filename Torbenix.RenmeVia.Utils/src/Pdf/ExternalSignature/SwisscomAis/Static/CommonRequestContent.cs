/*
 * Builds the object that Newtonsoft.Json serializes into a Swisscom AIS sign request. The
 * constructor fills in the claimed identity and one DocumentHash entry per given hash, and the
 * nested types fix the rest of the JSON tree. Properties without JsonProperty keep their C# names
 * as JSON keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.SwisscomAis.Static
{
    /// <summary>
    /// Body of a Swisscom AIS sign request in its JSON form ("@" marks attributes, "dsig."/"sc." the namespaces):
    /// one SHA-256 document hash per document, numbered from 0, signed under the claimed identity as CMS.
    /// </summary>
    public class CommonRequestContent
    {
        [JsonProperty("SignRequest")]
        public SignRequestContent SignRequest { get; } = new SignRequestContent();

        public CommonRequestContent(IList<string> bytesToSignBase64, string claimedIdentityName)
        {
            if (bytesToSignBase64 == null) throw new ArgumentNullException(nameof(bytesToSignBase64));
            SignRequest.OptionalInputs.ClaimedIdentity.Name = claimedIdentityName;
            SignRequest.InputDocuments.DocumentHash = bytesToSignBase64.Select((hash, i) => new DocumentHashContent { ID = i.ToString(), DigestValue = hash }).ToList();
        }

        /// <summary>
        /// Lets derived request types add profile URIs; the list keeps duplicates and their order
        /// of adding.
        /// </summary>
        protected void AddAdditionalProfile(string profile)
        {
            SignRequest.OptionalInputs.AdditionalProfile.Add(profile);
        }

        public class SignRequestContent
        {
            /// <summary>
            /// A new GUID per request object, so each request carries its own ID.
            /// </summary>
            [JsonProperty("@RequestID")]
            public string RequestID { get; } = Guid.NewGuid().ToString();

            [JsonProperty("@Profile")]
            public string Profile { get; } = "http://ais.swisscom.ch/1.1";

            public OptionalInputsContent OptionalInputs { get; } = new OptionalInputsContent();

            public InputDocumentsContent InputDocuments { get; } = new InputDocumentsContent();
        }

        public class OptionalInputsContent
        {
            public ClaimedIdentityContent ClaimedIdentity { get; } = new ClaimedIdentityContent();

            /// <summary>
            /// Requests CMS signatures from the service.
            /// </summary>
            public string SignatureType { get; } = "urn:ietf:rfc:3369";

            /// <summary>
            /// Serialized as an empty array when no profile is added.
            /// </summary>
            public List<string> AdditionalProfile { get; } = new List<string>();

            /// <summary>
            /// Left out of the JSON when null, so only requests that set it ask for an on-demand
            /// certificate.
            /// </summary>
            [JsonProperty("sc.CertificateRequest", NullValueHandling = NullValueHandling.Ignore)]
            public CertificateRequest CertificateRequest { get; set; }
        }

        public class ClaimedIdentityContent
        {
            public string Name { get; set; }
        }

        public class InputDocumentsContent
        {
            public List<DocumentHashContent> DocumentHash { get; set; }
        }

        public class DocumentHashContent
        {
            [JsonProperty("@ID")]
            public string ID { get; set; }

            [JsonProperty("dsig.DigestMethod")]
            public DigestMethodContent DigestMethod { get; } = new DigestMethodContent();

            [JsonProperty("dsig.DigestValue")]
            public string DigestValue { get; set; }
        }

        public class DigestMethodContent
        {
            /// <summary>
            /// Fixed to SHA-256, so every DigestValue must be a SHA-256 hash.
            /// </summary>
            [JsonProperty("@Algorithm")]
            public string Algorithm { get; } = "http://www.w3.org/2001/04/xmlenc#sha256";
        }
    }
}
