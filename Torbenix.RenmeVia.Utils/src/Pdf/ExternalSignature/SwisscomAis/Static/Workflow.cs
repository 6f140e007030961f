using Common.Logging;
using Newtonsoft.Json;
using Torbenix.RenmeVia.Utils.Pdf.Models.Embedding.FormFields;
using Torbenix.RenmeVia.Utils.Pdf.Models.General;
using RestSharp;
using System;
using System.Collections.Generic;

namespace Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.SwisscomAis.Static
{
    /// <summary>
    /// Synchronous signing: one request returns the signatures directly, with no polling and no
    /// certificate request.
    /// </summary>
    public static class Workflow
    {
        private static readonly ILog LOGGER = LogManager.GetLogger(typeof(Workflow));

        /// <summary>
        /// This method signs a document synchronously using a trusted computing signing device such as a smart card.
        /// </summary>
        /// <param name="pdfBinary">The PDF document to be signed.</param>
        /// <param name="serviceConfiguration">Configuration containing which client certificate to use to authenticate against the signing service as well as the claimed signee name etc.</param>
        /// <param name="signatureField">Proposed signature field name used in the (visible) signature.</param>
        /// <param name="preservePdfAConformity">Preserves the PDF/A conformance for PDF/A documents.</param>
        /// <param name="biometrics">Additional biometrics to be embedded transparently while signing.</param>
        /// <returns>The raw bytes of the document with a valid signature embedded.</returns>
        public static byte[] SignDocument(byte[] pdfBinary, Configuration serviceConfiguration, SignatureField signatureField, Biometrics biometrics, bool preservePdfAConformity)
        {
            LOGGER.Info("Starting static Swisscom AIS single-document signing" + (signatureField != null ? string.Format(" for signature field \"{0}\" on page {1}", signatureField.Label, signatureField.PageNumber) : string.Empty) + "...");

            // Prepare the document and remember the Adobe signature field name needed to embed the signature later
            byte[] preparedDocumentBinary;
            string adobeSignatureFieldName;
            var bytesToSign = WorkflowHelper.GetBytesToSignBase64(pdfBinary, signatureField, biometrics, preservePdfAConformity, out preparedDocumentBinary, out adobeSignatureFieldName);

            // Build the document signature request, where the content needs to contain data to sign as well as the signer identity used (but no certificate request because a new one is generated on each batch, client-certificate has the same CN)
            var content = JsonConvert.SerializeObject(new RequestContent(new List<string>() { bytesToSign }, serviceConfiguration.ClaimedIdentityName));

            // Send the request using an HTTP-client requiring client certificate authentication and a valid ClaimedIdentity
            var response = WorkflowHelper.SendSignRequest(serviceConfiguration.ClientCertificate, content, serviceConfiguration);
            // Only the presence of "SignatureObject" in the raw text is checked before parsing.
            if (!response.Content.Contains("SignatureObject"))
                throw new Exception(string.Format("No signature object received from Swisscom AIS service in response content from \"{0}\"! Response content: \"{1}\". Request content was: {2}", response.ResponseUri, response.Content, content));

            // Embed the received results into the prepared signature field and return the document with signature
            var documentWithSignature = WorkflowHelper.EmbedSignature(WorkflowHelper.ProcessSingleSignatureResponse(response.Content), preparedDocumentBinary, adobeSignatureFieldName);

            LOGGER.Info("Document signing successful" + (signatureField != null ? string.Format(" for signature field \"{0}\" on page {1}", signatureField.Label, signatureField.PageNumber) : string.Empty) + ".");
            return documentWithSignature;
        }

        /// <summary>
        /// This method signs multiple documents in a batch synchronously using a trusted computing signing device such as a smart card.
        /// Batch processing allows to perform the signing of all the documents provided in a batch using the same signature key, while authenticating the signer
        /// just once. This greatly reduce the signing time, while still allowing to sign several thousands of documents at once.
        ///
        /// The maximum amount of documents in a Swisscom AIS static batch is 32768 according to the documentation.
        /// </summary>
        /// <param name="pdfBinaries">The PDF documents to be signed.</param>
        /// <param name="serviceConfiguration">Configuration containing which client certificate to use to authenticate against the signing service as well as the claimed signee name etc.</param>
        /// <param name="preservePdfAConformity">For each document, whether its PDF/A conformance is to be preserved.</param>
        /// <param name="biometrics">Individual additional biometrics for each document to be embedded transparently while signing. Can be collection of null. Can also be completely null to enforce no biometrics at all, but needs to be of the same length as the called method does not include a parameter to choose biometrics for each document.</param>
        /// <returns>The raw bytes of the documents with a valid signature embedded.</returns>
        public static List<byte[]> BatchSignDocuments(IList<byte[]> pdfBinaries, Configuration serviceConfiguration, List<Biometrics> biometrics, IList<bool> preservePdfAConformity)
        {
            if (pdfBinaries == null) throw new ArgumentNullException("pdfBinaries");
            if (serviceConfiguration == null) throw new ArgumentNullException("serviceConfiguration");

            LOGGER.InfoFormat("Starting static Swisscom AIS batch signing of {0} documents...", pdfBinaries.Count);

            // Prepare the documents
            var bytesToSign = new List<string>();
            var preparedDocuments = new List<byte[]>();
            var adobeSignatureFieldNames = new List<string>();
            for (int i = 0; i < pdfBinaries.Count; i++)
            {
                byte[] preparedDocumentBinary;
                string adobeSignatureFieldName;
                // biometrics may be null as a whole, but if it is given it, like
                // preservePdfAConformity, must have an entry for each document.
                bytesToSign.Add(WorkflowHelper.GetBytesToSignBase64(pdfBinaries[i], null, biometrics?[i], preservePdfAConformity[i], out preparedDocumentBinary, out adobeSignatureFieldName));
                preparedDocuments.Add(preparedDocumentBinary);
                adobeSignatureFieldNames.Add(adobeSignatureFieldName);
            }

            // Build batch document signature request, where the content needs to contain data to sign as well as the signer identity used (but no certificate request because a new one is generated on each batch, client-certificate has the same CN)
            var content = JsonConvert.SerializeObject(new RequestContent(bytesToSign, serviceConfiguration.ClaimedIdentityName));

            // Send the request using an HTTP-client requiring client certificate authentication and a valid ClaimedIdentity
            var response = WorkflowHelper.SendSignRequest(serviceConfiguration.ClientCertificate, content, serviceConfiguration);
            if (!response.Content.Contains("SignatureObject"))
                throw new Exception(string.Format("No signature object received from Swisscom AIS service in response content from \"{0}\"! Response content: \"{1}\". Request content was: {2}", response.ResponseUri, response.Content, content));

            // Process the signature response, extracting the results
            var returnedSignatures = WorkflowHelper.ProcessMultiSignatureResponse(response.Content);
            var documentsWithSignature = new List<byte[]>();

            // Embed the received results into the prepared documents
            for (int i = 0; i < returnedSignatures.Count; i++)
            {
                var result = WorkflowHelper.EmbedSignature(returnedSignatures[i], preparedDocuments[i], adobeSignatureFieldNames[i]);
                documentsWithSignature.Add(result);
            }

            return documentsWithSignature;
        }
    }
}
