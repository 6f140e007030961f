/*
 * Request body that Client.Sign fills and serializes to JSON for the POST to the service's Sign
 * endpoint.
 */
namespace Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.ATrust.SealQualified
{
    /// <summary>
    /// Input for signature request.
    /// </summary>
    internal class SignatureRequest
    {
        /// <summary>
        /// Authentication certificate serial number as a base-10 string.
        /// </summary>
        public string AuthSerial;
        public string Hash;
        /// <summary>
        /// Base64 SHA256withRSA signature of the hash, made with the authentication certificate's
        /// private key.
        /// </summary>
        public string HashSignature;
        public string HashSignatureMechanism;
    }
}
