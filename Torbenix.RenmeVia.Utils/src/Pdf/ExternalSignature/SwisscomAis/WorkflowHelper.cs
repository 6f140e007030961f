using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Common.Logging;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Security;
using RestSharp;
using Torbenix.RenmeVia.Utils.Pdf.Models.Embedding.FormFields;
using Torbenix.RenmeVia.Utils.Pdf.Models.General;

namespace Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.SwisscomAis
{
    /// <summary>
    /// Steps shared by the static and on-demand Swisscom AIS modes: preparing a document's signature field and
    /// its hash, talking to the service, reading its signatures and embedding one into the prepared document.
    /// </summary>
    public static class WorkflowHelper
    {
        private static readonly ILog LOGGER = LogManager.GetLogger(typeof(WorkflowHelper));

        /// <summary>
        /// Space reserved for the CMS signature the service returns (the same for every document).
        /// </summary>
        private const int SIGNATURE_SIZE = 16384;

        /// <summary>
        /// Adds a signature field (the given visible one, else an invisible one with a random name) with space for
        /// the signature and gives the SHA-256 hash of the document's signed byte ranges.
        /// </summary>
        public static string GetBytesToSignBase64(byte[] pdfBinary, SignatureField signatureField, Biometrics biometrics, bool preservePdfAConformity, out byte[] preparedPdfBinary, out string adobeSignatureFieldName)
        {
            if (pdfBinary == null) throw new ArgumentNullException(nameof(pdfBinary));
            using (var reader = new PdfReader(pdfBinary))
            using (var outputStream = new MemoryStream())
            using (var stamper = General.GetSignatureStamper(reader, outputStream, preservePdfAConformity))
            {
                var sap = stamper.SignatureAppearance;
                if (signatureField != null)
                {
                    Signing.SaveSignatureIntoAcroField(signatureField, biometrics, reader, stamper);
                    adobeSignatureFieldName = signatureField.AcroFieldName;
                }
                else
                {
                    adobeSignatureFieldName = Guid.NewGuid().ToString();
                    sap.SetVisibleSignature(new Rectangle(0, 0), 1, adobeSignatureFieldName);
                    if (biometrics != null)
                    {
                        sap.SignatureEvent = biometrics;
                    }
                }

                MakeSignature.SignExternalContainer(sap, new ExternalBlankSignatureContainer(PdfName.ADOBE_PPKLITE, PdfName.ADBE_PKCS7_DETACHED), SIGNATURE_SIZE);
                var hash = DigestAlgorithms.Digest(sap.GetRangeStream(), "SHA256");
                preparedPdfBinary = outputStream.ToArray();
                return Convert.ToBase64String(hash);
            }
        }

        /// <summary>
        /// Sends a sign request to the service configured (the default service if none), authenticated by the
        /// client certificate. HTTP errors are not thrown; the caller reads the response content.
        /// </summary>
        public static RestResponse SendSignRequest(X509Certificate2 clientCertificate, string content, ConfigurationBase configuration = null)
        {
            var request = InstantiateClientAndBuildRequestBase((configuration?.ServiceBaseUrl ?? ConfigurationBase.DEFAULT_SERVICE_BASE_URL) + "/sign", clientCertificate, out var client, configuration);
            request.AddParameter("application/json", content, ParameterType.RequestBody);
            LOGGER.Debug("Sending sign request to " + client.Options.BaseUrl + "...");
            return client.Execute(request);
        }

        /// <summary>
        /// Builds a client authenticating with the client certificate (and trusting the configured server certificate)
        /// and a JSON POST request to the URL; the caller adds the body.
        /// </summary>
        public static RestRequest InstantiateClientAndBuildRequestBase(string url, X509Certificate2 clientCertificate, out RestClient client, ConfigurationBase configuration = null)
        {
            var options = new RestClientOptions(url)
            {
                ClientCertificates = new X509CertificateCollection { clientCertificate ?? throw new ArgumentNullException(nameof(clientCertificate)) }
            };
            var trusted = configuration?.TrustedServerCertificate;
            if (trusted != null)
            {
                options.RemoteCertificateValidationCallback = (sender, certificate, chain, errors) =>
                    errors == SslPolicyErrors.None || (errors & SslPolicyErrors.RemoteCertificateNameMismatch) == 0 && IsIssuedBy(certificate, trusted);
            }

            // Mono's HttpClient handlers present no client certificate and check the server only with
            // ServicePointManager's callback; its HttpWebRequest does both per request.
            options.ConfigureMessageHandler = _ => new WebRequestMessageHandler(options.ClientCertificates, options.RemoteCertificateValidationCallback);

            client = new RestClient(options);
            var request = new RestRequest(string.Empty, Method.Post);
            request.AddHeader("Accept", "application/json");
            return request;
        }

        private sealed class WebRequestMessageHandler : HttpMessageHandler
        {
            private readonly X509CertificateCollection _clientCertificates;
            private readonly RemoteCertificateValidationCallback _validation;

            public WebRequestMessageHandler(X509CertificateCollection clientCertificates, RemoteCertificateValidationCallback validation)
            {
                _clientCertificates = clientCertificates;
                _validation = validation;
            }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                var web = (HttpWebRequest)WebRequest.Create(request.RequestUri);
                web.Method = request.Method.Method;
                web.ClientCertificates = _clientCertificates;
                web.ServerCertificateValidationCallback = _validation;
                web.Accept = string.Join(", ", request.Headers.Accept);
                if (request.Content != null)
                {
                    web.ContentType = request.Content.Headers.ContentType?.ToString();
                    var body = await request.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    using (var stream = await web.GetRequestStreamAsync().ConfigureAwait(false))
                        await stream.WriteAsync(body, 0, body.Length, cancellationToken).ConfigureAwait(false);
                }

                HttpWebResponse response;
                try
                {
                    response = (HttpWebResponse)await web.GetResponseAsync().ConfigureAwait(false);
                }
                catch (WebException e) when (e.Response is HttpWebResponse failed)
                {
                    response = failed;
                }

                using (response)
                using (var stream = response.GetResponseStream())
                using (var content = new MemoryStream())
                {
                    await stream.CopyToAsync(content).ConfigureAwait(false);
                    var message = new HttpResponseMessage(response.StatusCode) { RequestMessage = request, Content = new ByteArrayContent(content.ToArray()) };
                    message.Content.Headers.TryAddWithoutValidation("Content-Type", response.ContentType);
                    return message;
                }
            }
        }

        private static bool IsIssuedBy(X509Certificate certificate, X509Certificate2 trusted)
        {
            if (certificate == null) return false;
            var server = DotNetUtilities.FromX509Certificate(certificate);
            try
            {
                server.Verify(DotNetUtilities.FromX509Certificate(trusted).GetPublicKey());
                return true;
            }
            catch (Exception)
            {
                return server.Equals(DotNetUtilities.FromX509Certificate(trusted));
            }
        }

        /// <summary>
        /// Gives the one base64 CMS signature of a response.
        /// </summary>
        public static string ProcessSingleSignatureResponse(string content)
        {
            return ProcessMultiSignatureResponse(content).Single();
        }

        /// <summary>
        /// Gives the base64 CMS signatures of a response, in the order of the documents of the request.
        /// </summary>
        public static List<string> ProcessMultiSignatureResponse(string content)
        {
            var signatureObject = JObject.Parse(content)["SignResponse"]?["SignatureObject"] ?? throw new Exception("No SignatureObject in response: " + content);
            if (signatureObject["Base64Signature"] != null)
            {
                return new List<string> { (string) signatureObject["Base64Signature"]["$"] };
            }

            var signatures = signatureObject["Other"]?["sc.SignatureObjects"]?["sc.ExtendedSignatureObject"];
            var list = signatures is JArray array ? array.ToList() : new List<JToken> { signatures };
            return list.OrderBy(s => int.TryParse((string) s["@WhichDocument"], out var i) ? i : 0)
                .Select(s => (string) s["Base64Signature"]["$"]).ToList();
        }

        /// <summary>
        /// Puts the signature into the prepared document's signature field and checks that it verifies.
        /// </summary>
        public static byte[] EmbedSignature(string signatureBase64, byte[] preparedPdfBinary, string adobeSignatureFieldName)
        {
            byte[] signedPdf;
            using (var reader = new PdfReader(preparedPdfBinary))
            using (var outputStream = new MemoryStream())
            {
                MakeSignature.SignDeferred(reader, adobeSignatureFieldName, outputStream, new SignatureContainer(Convert.FromBase64String(signatureBase64)));
                signedPdf = outputStream.ToArray();
            }

            using (var reader = new PdfReader(signedPdf))
            {
                if (!reader.AcroFields.VerifySignature(adobeSignatureFieldName).Verify())
                {
                    throw new Exception("The signature embedded into field \"" + adobeSignatureFieldName + "\" does not verify!");
                }
            }

            return signedPdf;
        }

        private class SignatureContainer : IExternalSignatureContainer
        {
            private readonly byte[] _signature;

            public SignatureContainer(byte[] signature)
            {
                _signature = signature;
            }

            public byte[] Sign(Stream data) => _signature;

            public void ModifySigningDictionary(PdfDictionary signDic)
            {
            }
        }
    }
}
