using Common.Logging;
using Newtonsoft.Json;
using Torbenix.RenmeVia.Utils.Pdf.Models.Embedding.FormFields;
using Torbenix.RenmeVia.Utils.Pdf.Models.General;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;

namespace Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.SwisscomAis.OnDemand
{
    /// <summary>
    /// Drives the on-demand flow in three steps: start a request, poll it with
    /// CheckSignaturesAvailability until signatures arrive, then embed each one with
    /// EmbedReceivedSignature into the prepared document returned by the start call.
    /// </summary>
    public static class Workflow
    {
        private static readonly ILog LOGGER = LogManager.GetLogger(typeof(Workflow));

        /// <summary>
        /// This method starts the single-document signing process by sending the signing request to the server.
        /// </summary>
        /// <param name="pdfBinary">The document which should be signed. Is replaced by the prepared document into which the received signature must be embedded later.</param>
        /// <param name="serviceConfiguration">Configuration containing which client certificate to use to authenticate against the signing service as well as the claimed signee name etc.</param>
        /// <param name="signatureField">Proposed signature field used in the (visible) signature. If set, a textual stamp image is used as its appearance.</param>
        /// <param name="preservePdfAConformity">Preserves the PDF/A conformance for PDF/A documents.</param>
        /// <param name="adobeSignatureFieldName">The Adobe signature field name used in the prepared document, needed to embed the signature later.</param>
        /// <returns>The unique ID of the signing process which was started now, needed to track the process afterwards.</returns>
        /// <exception cref="ArgumentNullException">Is thrown when any input is null.</exception>
        public static string StartSignature(ref byte[] pdfBinary, Configuration serviceConfiguration, SignatureField signatureField, bool preservePdfAConformity, out string adobeSignatureFieldName)
        {
            if (pdfBinary == null) throw new ArgumentNullException("pdfBinary");
            if (serviceConfiguration == null) throw new ArgumentNullException("serviceConfiguration");
            LOGGER.Info("Starting on-demand Swisscom AIS single-document signing" + (signatureField != null ? string.Format(" for signature field \"{0}\" on page {1}", signatureField.Label, signatureField.PageNumber) : string.Empty) + "...");

            // Make sure that we have a certificate request
            if (serviceConfiguration.CertificateRequest == null)
                throw new Exception("No certificate request object set in service configuration!");

            // When using on-demand signing, the stamp image cannot be a transparent image, because the stamp image can only be inserted while creating the CmsSignedData object using the received signed data from Swisscom AIS.
            // However, the CMS uses template signing and while not documented, it seemingly depends on a already transparent signature field and does not handle the transparency itself. To fix the problem, the Java implemented provided
            // by Swisscom creates a stamp image/textual representation of the signature while not knowing the actual signature and while not knowing if a stamp image was used at all. To do the same, this C#-Implementation uses the textual
            // representation to overwrite the stamp image location in the signature field, related to issue https://swisscomtrustservices.atlassian.net/browse/ITDLTS-118.
            if (signatureField != null)
                CreateStampImage(serviceConfiguration, signatureField);

            // Build the document signature request, where the content [needs to] contain data to sign as well as the signer identity and signing certificate requirement
            byte[] documentToBeSigned;
            // The prepared document, not the input, must be kept, because the signature returned
            // later only fits the bytes hashed here together with the returned Adobe field name.
            var bytesToSign = WorkflowHelper.GetBytesToSignBase64(pdfBinary, signatureField, null, preservePdfAConformity, out documentToBeSigned, out adobeSignatureFieldName);
            // A single document is still sent as a one-element list; the on-demand request content
            // also requires the certificate request and throws if it is null.
            var content = JsonConvert.SerializeObject(new RequestContent(new List<string>() { bytesToSign }, serviceConfiguration.ClaimedIdentityName, serviceConfiguration.CertificateRequest));
            LOGGER.DebugFormat("Request content is: {0}", content);

            // Send the request using an HTTP-client requiring client certificate authentication and a valid ClaimedIdentity
            var response = WorkflowHelper.SendSignRequest(serviceConfiguration.ClientCertificate, content, serviceConfiguration);

            // On demand signing: The document to be signed must not be overwritten now, this will happen later
            pdfBinary = documentToBeSigned;

            // Process the signature availability check response, extracting the response ID which needs to be tracked to return the signature in response or cancel the process
            string responseID;
            // On failure the out value carries the error reason instead of an ID, which is why it
            // is quoted in the exception text.
            if (!ProcessSignatureAvailabilityCheckResponse(response.Content, out responseID))
                throw new Exception("Starting on-demand single-document signing process failed! Error reason: \"" + responseID + "\".");

            return responseID;
        }

        /// <summary>
        /// This method starts the batch signing process by sending the first batch signing request to the server.
        /// </summary>
        /// <param name="pdfBinaries">List of one or more documents which should be signed. Is replaced by the list of prepared documents into which the received signatures must be embedded later.</param>
        /// <param name="serviceConfiguration">Configuration containing which client certificate to use to authenticate against the signing service as well as the claimed signee name etc.</param>
        /// <param name="preservePdfAConformity">For each document, whether its PDF/A conformance is to be preserved.</param>
        /// <param name="adobeSignatureFieldNames">The Adobe signature field names used in each prepared document, needed to embed the signatures later.</param>
        /// <returns>The unique ID of the batch process which was started now, needed to track the process afterwards.</returns>
        /// <exception cref="ArgumentNullException">Is thrown when any input is null.</exception>
        public static string StartBatchSignature(ref List<byte[]> pdfBinaries, Configuration serviceConfiguration, IList<bool> preservePdfAConformity, out List<string> adobeSignatureFieldNames)
        {
            if (pdfBinaries == null) throw new ArgumentNullException("pdfBinaries");
            if (serviceConfiguration == null) throw new ArgumentNullException("serviceConfiguration");
            LOGGER.InfoFormat("Starting on-demand Swisscom AIS batch signing of {0} documents...", pdfBinaries.Count);

            // Make sure that we have a certificate request
            if (serviceConfiguration.CertificateRequest == null)
                throw new Exception("No certificate request object set in service configuration!");

            // Create document list needed when using on-demand signing and store adobe signature field names used in each document for later embedding
            var documentsToSign = new List<byte[]>();
            // These three lists are filled in step, so index i in the field names and in the
            // prepared documents belongs to the i-th signature the service returns.
            var bytesToSign = new List<string>();
            adobeSignatureFieldNames = new List<string>();
            for (int i = 0; i < pdfBinaries.Count; i++)
            {
                LOGGER.DebugFormat("Preparing document #{0}...", i + 1);

                // On-demand signing: "dtbs" only needs to be set once with a dummy signature size, which is always the same as seen in positive tests.
                // However, "document" cannot be overwritten yet like during single signing, because a bunch of documents can still follow in the batch list.
                byte[] preparedDocumentBinary;
                string adobeSignatureFieldName;
                // preservePdfAConformity is indexed with the same i, so it must hold at least as
                // many entries as pdfBinaries or this throws.
                var b64 = WorkflowHelper.GetBytesToSignBase64(pdfBinaries[i], null, null, preservePdfAConformity[i], out preparedDocumentBinary, out adobeSignatureFieldName);
                adobeSignatureFieldNames.Add(adobeSignatureFieldName);
                documentsToSign.Add(preparedDocumentBinary);
                bytesToSign.Add(b64);
            }
            LOGGER.Debug("Finished prepairing batch documents.");

            // Build batch document signature request, where the content needs to contain data to sign as well as the signer identity and signing certificate requirement
            var content = JsonConvert.SerializeObject(new RequestContent(bytesToSign, serviceConfiguration.ClaimedIdentityName, serviceConfiguration.CertificateRequest));
            LOGGER.DebugFormat("Request content is: {0}", content);

            // Send the request using an HTTP-client requiring client certificate authentication and a valid ClaimedIdentity
            var response = WorkflowHelper.SendSignRequest(serviceConfiguration.ClientCertificate, content, serviceConfiguration);

            // On-demand signing: The documents to be signed must no be overwritten now, this will happen later
            pdfBinaries = documentsToSign;

            // Process the signature response, extracting the result
            string responseID;
            if (!ProcessSignatureAvailabilityCheckResponse(response.Content, out responseID))
                throw new Exception("Starting on-demand batch signing process failed! Error reason: \"" + responseID + "\".");

            return responseID;
        }

        /// <summary>
        /// Checks a pending batch signing process. This request is usually called in a Thread.Sleep loop until it succeeds or fails eventually.
        /// </summary>
        /// <param name="serviceConfiguration">The service configuration. Must be the same as the one used during StartBatchSignature! Otherwise either the ClaimedIdentity or SSL client certificate will not match.</param>
        /// <param name="responseID">Response ID used to identify the batch signing process to check. Returned in initial StartBatchSignature request and possibly updated in here.</param>
        /// <param name="batchSignature">True for OnDemand batch sigining mode.</param>
        /// <param name="cancelled">Out parameter which is true if the signing process was cancelled by the user in the mobile app.</param>
        /// <returns>Null if the signing process is still pending and the backend service hasn't finished signing yet. Otherwise the received signatures which must subsequently be embedded into the documents before returning them.</returns>
        /// <exception cref="ArgumentNullException">Is thrown when any input is null.</exception>
        /// <exception cref="Exception">Is thrown when the signature availability check failed.</exception>
        public static List<string> CheckSignaturesAvailability(Configuration serviceConfiguration, ref string responseID, bool batchSignature, out bool cancelled)
        {
            if (serviceConfiguration == null) throw new ArgumentNullException("serviceConfiguration");
            // Only used for log text; the flag itself decides whether the response is parsed as
            // one signature or as several.
            var signActionType = batchSignature ? "batch signatures" : "single-document signature";

            // Build the HTTP-client used as well as request which must always be a POST according to the documentation
            RestClient client;
            RestRequest request;
            string content;
            try
            {
                LOGGER.Debug("Checking availability of on-demand " + signActionType + " for pending signing process with response ID \"" + responseID + "\"...");
                // The endpoint comes from the configuration.
                request = WorkflowHelper.InstantiateClientAndBuildRequestBase(serviceConfiguration.ServiceBaseUrl + "/pending", serviceConfiguration.ClientCertificate, out client, serviceConfiguration);
                request.AddHeader("Host", "ais.swisscom.com");

                // Add the signer ClaimedIdentity as well as ResponseID sent in the batch signing request to the pending request (supplied as JSON instead of SOAP when using Swisscom AIS on-demand)
                content = "{ \"async.PendingRequest\":   { \"@Profile\": \"http://ais.swisscom.ch/1.1\",     \"OptionalInputs\":     {       \"ClaimedIdentity\":       {         \"Name\": \""
                    + serviceConfiguration.ClaimedIdentityName
                    + "\"       },       \"async.ResponseID\": \""
                    + responseID
                    + "\"     }   } }";
                LOGGER.Debug("  Request content is: " + content);
                // The claimed identity and response ID are concatenated into the JSON unescaped,
                // so a quote or backslash in either value yields invalid JSON.
                request.AddParameter("application/json", content, ParameterType.RequestBody);
            }
            catch
            {
                LOGGER.Error("Exception when building request for checking " + signActionType + " availability using ClaimedIdentityName of \"" + serviceConfiguration.ClaimedIdentityName + "\" and response ID \"" + responseID + "\"!");
                throw;
            }

            // Make the request
            RestResponse response = null;
            try
            {
                response = client.Execute(request);
                // Set before any parsing so the out parameter is assigned on every path that
                // returns.
                cancelled = false;

                // Check if the final signature object response was returned
                // Note that it is important to read the raw content and parse manually because the RestResponseBase.Data will always be null because the content-type is not "application/json" when using Swisscom AIS on-demand.
                if (response.Content.Contains("SignatureObject"))
                {
                    LOGGER.Debug("Signature object now detected in latest pending signature response content. Extracting signature and returning it.");
                    if (batchSignature)
                        return WorkflowHelper.ProcessMultiSignatureResponse(response.Content);
                    else
                        return new List<string>() { WorkflowHelper.ProcessSingleSignatureResponse(response.Content) };
                }

                LOGGER.Debug("No signature object detected yet in latest pending signature response content.");
                string result;
                // A pending response carries a fresh response ID; that ID replaces the caller's
                // value through the ref parameter and must be used for the next poll.
                if (!ProcessSignatureAvailabilityCheckResponse(response.Content, out result))
                {
                    // "cancel" is the text taken from ResultMinor after its last "resultminor/" or
                    // "/", as extracted by ProcessSignatureAvailabilityCheckResponse.
                    if (result == "cancel")
                    {
                        cancelled = true;
                        return null;
                    }
                    throw new Exception("Signing process failed. Error reason: \"" + result + "\".");
                }
                // Returning null with cancelled false means still pending; the caller keeps
                // polling.
                responseID = result;
                LOGGER.DebugFormat("  Request successful. Received response ID is: {0}", responseID);
                return null;
            }
            catch
            {
                LOGGER.Error("Exception when trying to check the " + signActionType + " availability! " + (String.IsNullOrEmpty(response?.Content) ? "No response content available" : "Response content was: " + response.Content) + ", request content was: " + content + ".");
                throw;
            }
        }

        /// <summary>
        /// Method used to embed a single received signature in the final documents. This method is the same for all three Swisscom AIS modes.
        /// </summary>
        /// <param name="receivedSignatureBase64">The received signature.</param>
        /// <param name="preparedPdfBinary">The binary of the PDF reference document with signature field sized appropriately for the current Swisscom AIS service (This must either be the same document as was used during initial preparations or a copy with another signature field name and timestamp).</param>
        /// <param name="adobeSignatureFieldName">The Adobe signature field name which must be the same as used during the initial signature preparation.</param>
        /// <returns>The final document with the signature embedded.</returns>
        /// <exception cref="ArgumentNullException">Is thrown when any input is null.</exception>
        /// <exception cref="Exception">Is exceptions are thrown when the embedding failed (and therefore the signature validation result is not "Passed").</exception>
        public static byte[] EmbedReceivedSignature(string receivedSignatureBase64, byte[] preparedPdfBinary, string adobeSignatureFieldName)
        {
            return WorkflowHelper.EmbedSignature(receivedSignatureBase64, preparedPdfBinary, adobeSignatureFieldName);
        }

        /// <summary>
        /// Builds a 750x260 white bitmap with four text lines and sets it as the field appearance.
        /// </summary>
        [SuppressMessage("ReSharper", "SpecifyACultureInStringConversionExplicitly")]
        private static void CreateStampImage(Configuration serviceConfiguration, SignatureField signatureField)
        {
            // Stamp image must have a wide aspect ratio!
            var img = new Bitmap(750, 260);

            // Create everything required to draw on the image
            using var graph = System.Drawing.Graphics.FromImage(img);
            graph.Clear(Color.White);
            graph.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graph.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            using var font = new Font("Arial", 28.0f);
            using var brush = new SolidBrush(Color.Black);
            using var format = new StringFormat() { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center };

            // Calculate the text lines to draw
            var now = DateTime.Now;
            // With a function, line one shows the name and line two the function; without one,
            // line one is empty and line two shows the name.
            var line1 = string.IsNullOrWhiteSpace(serviceConfiguration.SigneeFunction) ? string.Empty : serviceConfiguration.SigneeName;
            var line2 = string.IsNullOrWhiteSpace(serviceConfiguration.SigneeFunction) ? serviceConfiguration.SigneeName : serviceConfiguration.SigneeFunction;
            var line3 = "Qualifizierte elektronische Signatur";
            // Local time and current-culture short formats, so the stamp text depends on the
            // machine's culture and clock.
            var line4 = now.ToShortDateString() + " " + now.ToShortTimeString();

            // Draw the stamp image content (vertical center and 10px margin to the left side)
            var p = new Point(10, img.Height / 2 - 90);
            graph.DrawString(line1, font, brush, p, format);
            p = new Point(p.X, p.Y + 60);
            graph.DrawString(line2, font, brush, p, format);
            p = new Point(p.X, p.Y + 60);
            graph.DrawString(line3, font, brush, p, format);
            p = new Point(p.X, p.Y + 60);
            graph.DrawString(line4, font, brush, p, format);

            // Dispose and assign stamp image
            graph.Dispose();
            LOGGER.Info("Using textual signature stamp as signature appearance for signature field \"" + signatureField.Label + "\".");
            signatureField.BlobImage = img;
        }

        /// <summary>
        /// Process the synchronous response from a signature availability check.
        /// </summary>
        /// <param name="responseJson">Raw JSON response from a signature availability check.</param>
        /// <param name="responseMessage">Returns the received response ID, or the error reason if the check was not successful.</param>
        /// <returns>True if the signature availability check was successful, otherwise false.</returns>
        private static bool ProcessSignatureAvailabilityCheckResponse(string responseJson, out string responseMessage)
        {
            LOGGER.Debug("Processing received signature availability check response: " + responseJson + "...");

            // If the content contains "async.ResponseID", the process check succeeded
            if (responseJson.Contains("async.ResponseID"))
            {
                try
                {
                    // Parse the response ID out of the content using Json.Net
                    responseJson = responseJson.Replace("async.ResponseID", "ResponseID");
                    dynamic contentParsed = Newtonsoft.Json.Linq.JObject.Parse(responseJson);
                    responseMessage = (string)contentParsed.SignResponse.OptionalOutputs.ResponseID;
                    LOGGER.Debug("Signature availability check was successful. Response ID was returned and extracted: " + responseMessage + ".");
                    return true;
                }
                catch
                {
                    LOGGER.Error("Exception when trying to parse the response ID from this signature availability check response: " + responseJson + "!");
                    throw;
                }
            }

            // Else parse the standard signature response and extract and return the error message contained in it
            else
            {
                dynamic contentParsed = Newtonsoft.Json.Linq.JObject.Parse(responseJson);
                // Throws if the response has no SignResponse.Result.ResultMinor; this branch is
                // only reached when no response ID was found.
                var resultMinor = (string)contentParsed.SignResponse.Result.ResultMinor;
                if (resultMinor.Contains("resultminor"))
                    responseMessage = resultMinor.Substring(resultMinor.LastIndexOf("resultminor/") + 12);
                else
                {
                    responseMessage = resultMinor.Substring(resultMinor.LastIndexOf('/') + 1);
                }
                LOGGER.Error("Unexpected response content from an on-demand signature availability check: " + responseJson + ".");
                return false;
            }
        }
    }
}
