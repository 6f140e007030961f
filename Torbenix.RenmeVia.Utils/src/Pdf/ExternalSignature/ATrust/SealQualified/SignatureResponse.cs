namespace Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.ATrust.SealQualified
{
    /// <summary>
    /// Signature response, contains the actual signature.
    /// </summary>
    internal class SignatureResponse
    {
        /// <summary>
        /// Holds Base64 text; its name must match the JSON key in the service response.
        /// </summary>
        public string Signature;
    }
}
