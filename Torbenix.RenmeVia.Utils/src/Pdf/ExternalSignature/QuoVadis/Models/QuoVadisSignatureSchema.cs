/*
 * Holds the plain models for the JSON bodies that QuoVadisSignature sends to the credential, token
 * and document endpoints and reads back from them. Member names are lower-case, matching the field
 * names in the JSON. Null members are dropped when sending, but value types such as ints are
 * always written, as 0 when unset. ErrorResponseModel is parsed only to build a log line when a
 * response cannot be read as the expected model.
 */
using System;
using System.Collections.Generic;

namespace Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.QuoVadis.Models
{
    /// <summary>
    /// Body of AddCredentials. QuoVadisSignature keeps the whole instance, and GetUserToken later
    /// sends this password together with the returned userId.
    /// </summary>
    public class AddCredentialsModel
    {
        public string profileId { get; set; }
        public string label { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public VettingInfo vettingInfo { get; set; }
        public DistinguishedName distinguishedName { get; set; }
        public string language { get; set; }

        public string mobile { get; set; }

        public class VettingInfo
        {
            public string raName { get; set; }
            public string agentName { get; set; }
            /// <summary>
            /// Sent as a string, so the caller chooses the time format.
            /// </summary>
            public string identificationTime { get; set; }
        }

        public class DistinguishedName
        {
            public string commonName { get; set; }
            public string pseudonym { get; set; }
            public string givenName { get; set; }
            public string surname { get; set; }
            public string countryName { get; set; }
        }
    }

    /// <summary>
    /// credentialId becomes the path segment for the sendOTP, authorize and signHash calls. userId
    /// becomes the username in the user-token request.
    /// </summary>
    public class AddCredentialsResponseModel
    {
        public string credentialId { get; set; }
        public string userId { get; set; }
        public DateTime created { get; set; }
    }

    /// <summary>
    /// numSignatures is an int, so it is always sent, as 0 when unset.
    /// </summary>
    public class AuthorizeCredentialModel
    {
        public int numSignatures { get; set; }
        public List<string> hashValues { get; set; }
        public string otp { get; set; }
    }

    public class AuthorizeCredentialResponseModel
    {
        public string sad { get; set; }
        public int expiresIn { get; set; }
    }

    public class EmbedSignatureModel
    {
        public string signature { get; set; }
    }

    public class SendOTPResponseModel
    {
        public string otpId { get; set; }
        public int retriesLeft { get; set; }
        public string state { get; set; }
        public DateTime notBefore { get; set; }
        public DateTime notAfter { get; set; }
    }

    /// <summary>
    /// Posted to signHash with the user token. The reply is a bare JSON array of strings rather
    /// than a model.
    /// </summary>
    public class SignHashesModel
    {
        public string sad { get; set; }
        public List<string> hashValues { get; set; }
        public string hashAlgorithm { get; set; }
        public string signingAlgorithm { get; set; }
    }

    /// <summary>
    /// SendTokenRequest keeps only access_token; the other fields are parsed and then dropped.
    /// </summary>
    public class TokenModel
    {
        public string access_token { get; set; }
        public string token_type { get; set; }
        public int expires_in { get; set; }
        public string scope { get; set; }
    }

    public class RegisterDocumentModel
    {
        public string hashAlgorithm { get; set; }
        public SignatureAppearance signatureAppearance { get; set; }

        /// <summary>
        /// All members are ints, so every page number, coordinate and size is sent, as 0 when
        /// unset.
        /// </summary>
        public class SignatureRectangle
        {
            public int page { get; set; }
            public int x { get; set; }
            public int y { get; set; }
            public int w { get; set; }
            public int h { get; set; }
        }

        public class SignatureAppearance
        {
            public string type { get; set; }
            public string reason { get; set; }
            public string contact { get; set; }
            public SignatureRectangle signatureRectangle { get; set; }
            public string signatureText1 { get; set; }
            public string signatureText2 { get; set; }
            public string fontText1 { get; set; }
            public string fontText2 { get; set; }
            public int fontSizeText1 { get; set; }
            public int fontSizeText2 { get; set; }
            /// <summary>
            /// Colors and line width are plain ints and are always sent.
            /// </summary>
            public int signatureFillColor { get; set; }
            public int signatureStrokeColor { get; set; }
            public int signatureLineWidth { get; set; }
            public string backgroundImage { get; set; }
        }
    }

    public class RegisterDocumentResponseModel
    {
        public string documentId { get; set; }
    }

    public class SendOTPModel
    {
        public string appName { get; set; }
        public string reference { get; set; }
    }

    /// <summary>
    /// Read only inside catch blocks, to add detail to an error log line before the original
    /// exception is rethrown.
    /// </summary>
    public class ErrorResponseModel
    {
        public string message { get; set; }
        public int statusCode { get; set; }
        public string code { get; set; }
    }

    /// <summary>
    /// EmbedSignature puts this documentId into its request path.
    /// </summary>
    public class UploadDocumentResponseModel
    {
        public string documentId { get; set; }
        public string hash { get; set; }
    }
}
