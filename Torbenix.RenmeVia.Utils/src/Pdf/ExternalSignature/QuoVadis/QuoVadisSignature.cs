/*
 * Drives a remote signing service over REST: it fetches OAuth2 tokens, creates a signing
 * credential, registers and uploads a PDF, requests a one-time password, authorizes and signs
 * hashes, and downloads the PDF with the signature embedded. The instance keeps state between
 * calls, so order matters. GetClientToken comes first. AddCredentials must precede GetUserToken,
 * SendOTP, AuthorizeCredential and SignHashes, because they read the stored userId, password or
 * credentialId. AuthorizeCredential and SignHashes also need GetUserToken. Every call passes
 * through SendServiceRequest, which throws on transport errors and non-2xx statuses.
 */
using System;
using System.Collections.Generic;
using RestSharp;
using Newtonsoft.Json;
using Common.Logging;
using Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.QuoVadis.Models;

namespace Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.QuoVadis
{
    public class QuoVadisSignature
    {
        private static readonly ILog LOGGER = LogManager.GetLogger<QuoVadisSignature>();
        private readonly string _authorizationEndpoint;
        private readonly string _pdfServiceEndpoint;
        private readonly string _clientID;
        private readonly string _clientSecret;
        /// <summary>
        /// Empty until GetClientToken runs, so earlier requests carry the header "Bearer " with no
        /// token.
        /// </summary>
        private string _clientToken = string.Empty;
        /// <summary>
        /// Set by GetUserToken and used only by AuthorizeCredential and SignHashes.
        /// </summary>
        private string _userToken = string.Empty;
        /// <summary>
        /// Replaced by each AddCredentials call; GetUserToken reuses its password.
        /// </summary>
        private AddCredentialsModel _currentCredentials = new AddCredentialsModel();
        /// <summary>
        /// Holds the credentialId and userId that later credential paths and the user-token request
        /// are built from. In a new instance both are null.
        /// </summary>
        private AddCredentialsResponseModel _addCredentialsResponse = new AddCredentialsResponseModel();

        public QuoVadisSignature(string pdfServiceEndpoint, string authorizationEndpoint,
            string clientID, string clientSecret)
        {
            // Trailing slashes are trimmed so that appended paths such as "/oauth2/token" never
            // produce a double slash. A null endpoint throws here.
            _authorizationEndpoint = authorizationEndpoint.TrimEnd('/');
            _pdfServiceEndpoint = pdfServiceEndpoint.TrimEnd('/');
            _clientID = clientID;
            _clientSecret = clientSecret;
        }

        public void GetClientToken()
        {
            // Client-credentials grant with scope "service". Every value is URL-encoded, so a
            // secret containing "&" or "=" cannot split the form body.
            _clientToken = SendTokenRequest($"grant_type=client_credentials" +
                                            $"&client_id={Encode(_clientID)}" +
                                            $"&client_secret={Encode(_clientSecret)}" +
                                            $"&scope=service", "CLIENT");
        }

        public void GetUserToken()
        {
            // Password grant with scope "credential": the username is the userId from the last
            // AddCredentials response, and the password comes from the model passed to it. If this
            // is called before AddCredentials, both encode to empty strings.
            _userToken = SendTokenRequest($"grant_type=password" +
                                          $"&username={Encode(_addCredentialsResponse.userId)}" +
                                          $"&password={Encode(_currentCredentials.password)}" +
                                          $"&client_id={Encode(_clientID)}" +
                                          $"&client_secret={Encode(_clientSecret)}" +
                                          $"&scope=credential", "USER");
        }

        public AddCredentialsResponseModel AddCredentials(AddCredentialsModel addCredentialsModel)
        {
            // The model is stored before the request is sent. A failed call therefore still
            // replaces it, while _addCredentialsResponse keeps its earlier value because its
            // assignment never runs.
            _currentCredentials = addCredentialsModel;
            _addCredentialsResponse =
                SendCredentialsRequest<AddCredentialsResponseModel>(string.Empty, addCredentialsModel, _clientToken);
            return _addCredentialsResponse;
        }

        public RegisterDocumentResponseModel RegisterDocument(RegisterDocumentModel registerDocumentModel)
        {
            // Posts to /documents with the client token.
            return SendDocumentServiceRequest<RegisterDocumentResponseModel>(registerDocumentModel, _clientToken);
        }

        public UploadDocumentResponseModel UploadDocument(byte[] document, string documentId)
        {
            // Sends a multipart form with the bytes under the field "file", named "file.pdf".
            var client = new RestClient($"{_pdfServiceEndpoint}/documents/{documentId}");
            var request = new RestRequest();
            request.Method = Method.Post;
            request.AddHeader("authorization", $"Bearer {_clientToken}");
            request.AddFile("file", document, "file.pdf", "application/pdf");

            // "PDF Binary" is passed as the logged body, so the document bytes never appear in a
            // log line or exception message.
            var response = SendServiceRequest(client, request, "PDF Binary");
            try
            {
                return JsonConvert.DeserializeObject<UploadDocumentResponseModel>(response.Content);
            }
            catch (Exception)
            {
                // Runs when a 2xx response cannot be read as UploadDocumentResponseModel. The body
                // is reread as an error model for the log line, and the original exception is
                // rethrown.
                ErrorResponseModel errorResponse = JsonConvert.DeserializeObject<ErrorResponseModel>(response.Content);
                LOGGER.Error($"QuoVadis request to \"{client.Options.BaseUrl}\" failed with error {errorResponse.code} (\"{errorResponse.message}\"), status code {errorResponse.statusCode}. Request body was a PDF file of length {document?.Length ?? 0} bytes.");
                throw;
            }
        }

        public SendOTPResponseModel SendOTP(SendOTPModel sendOTPModel)
        {
            // Goes to /ssa/credentials/{credentialId}/sendOTP with the client token rather than
            // the user token.
            return SendCredentialsRequest<SendOTPResponseModel>("sendOTP", sendOTPModel, _clientToken);
        }

        public AuthorizeCredentialResponseModel AuthorizeCredential(AuthorizeCredentialModel authorizeCredentialModel)
        {
            // Needs the user token, and the credential id in the path comes from the last
            // AddCredentials call.
            return SendCredentialsRequest<AuthorizeCredentialResponseModel>("authorize", authorizeCredentialModel, _userToken);
        }

        public List<string> SignHashes(SignHashesModel signHashesModel)
        {
            // The service replies with a JSON array, which is deserialized straight into a list of
            // strings.
            return SendCredentialsRequest<List<string>>("signHash", signHashesModel, _userToken);
        }

        public byte[] EmbedSignature(EmbedSignatureModel embedSignatureModel, UploadDocumentResponseModel uploadDocumentResponseModel)
        {
            // keepFiles=false is built into the URL string, and the PUT asks for a
            // multipart/form-data reply.
            var client = new RestClient($"{_pdfServiceEndpoint}/documents/{uploadDocumentResponseModel.documentId}?keepFiles=false");
            var request = new RestRequest();
            request.Method = Method.Put;
            request.AddHeader("content-type", "application/json");
            request.AddHeader("authorization", $"Bearer {_clientToken}");
            request.AddHeader("accept", "multipart/form-data");
            var body = JsonConvert.SerializeObject(embedSignatureModel, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            request.AddParameter("application/json", body, ParameterType.RequestBody);

            // The body holds only the signature, so it is logged verbatim.
            var response = SendServiceRequest(client, request, body);
            try
            {
                // The raw response bytes are returned without parsing, whatever format the reply
                // is in.
                return response.RawBytes;
            }
            catch (Exception)
            {
                ErrorResponseModel errorResponse = JsonConvert.DeserializeObject<ErrorResponseModel>(response.Content);
                LOGGER.Error($"QuoVadis request to \"{client.Options.BaseUrl}\" failed with error {errorResponse.code} (\"{errorResponse.message}\"), status code {errorResponse.statusCode}. Request body was: {body}");
                throw;
            }
        }

        private string SendTokenRequest(string body, string tokenType)
        {
            // Tokens come from the authorization endpoint, not from the PDF service.
            var client = new RestClient($"{_authorizationEndpoint}/oauth2/token");
            var request = new RestRequest();
            request.Method = Method.Post;
            request.AddHeader("cache-control", "no-cache");
            request.AddHeader("content-type", "application/x-www-form-urlencoded");
            request.AddParameter("application/x-www-form-urlencoded", body, ParameterType.RequestBody);

            // No logged body is passed, so a failure prints "Empty" or "binary" instead of the
            // form. The form holds the client secret and, for user tokens, the password.
            var response = SendServiceRequest(client, request);
            try
            {
                var token = JsonConvert.DeserializeObject<TokenModel>(response.Content);
                LOGGER.Debug("QuoVadis " + tokenType + " token successfully obtained.");
                return token.access_token;
            }
            catch (Exception)
            {
                ErrorResponseModel errorResponse = JsonConvert.DeserializeObject<ErrorResponseModel>(response.Content);
                LOGGER.Error($"QuoVadis {tokenType} token request to \"{client.Options.BaseUrl}\" failed for client \"{_clientID}\" with error {errorResponse.code} (\"{errorResponse.message}\"), status code {errorResponse.statusCode}.");
                throw;
            }
        }

        private TResponseModel SendCredentialsRequest<TResponseModel>(string serviceName, object body, 
            string token)
        {
            // The credential id comes from the last AddCredentials response. An empty serviceName
            // (as AddCredentials passes) names the credentials collection itself.
            var client = new RestClient(serviceName.Length == 0 ? $"{_authorizationEndpoint}/ssa/credentials" : $"{_authorizationEndpoint}/ssa/credentials/{_addCredentialsResponse.credentialId}/{serviceName}");
            return SendSimpleServiceRequest<TResponseModel>(client, body, token);
        }

        private TResponseModel SendDocumentServiceRequest<TResponseModel>(object body, 
            string token = "")
        {
            var client = new RestClient($"{_pdfServiceEndpoint}/documents");
            return SendSimpleServiceRequest<TResponseModel>(client, body, token);
        }

        private TResponseModel SendSimpleServiceRequest<TResponseModel>(RestClient client, object body, string token = "")
        {
            var request = new RestRequest();
            request.Method = Method.Post;
            request.AddHeader("content-type", "application/json");
            request.AddHeader("authorization", $"Bearer {token}");
            // Null members are dropped from the JSON, so unset optional fields are simply absent.
            var bodyString = JsonConvert.SerializeObject(body, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            request.AddParameter("application/json", bodyString, ParameterType.RequestBody);

            // The AddCredentialsModel body holds a username and password, the authorize and sign
            // bodies the one-time password or the activation data, so these are replaced in every
            // log line and exception message. All other bodies are logged verbatim.
            var loggedBody = body is AddCredentialsModel || body is AuthorizeCredentialModel || body is SignHashesModel ? "[credentials omitted]" : bodyString;
            var response = SendServiceRequest(client, request, loggedBody);
            try
            {
                return JsonConvert.DeserializeObject<TResponseModel>(response.Content);
            }
            catch (Exception)
            {
                ErrorResponseModel errorResponse = JsonConvert.DeserializeObject<ErrorResponseModel>(response.Content);
                LOGGER.Error($"QuoVadis request to \"{client.Options.BaseUrl}\" failed with error {errorResponse.code} (\"{errorResponse.message}\"), status code {errorResponse.statusCode}. Request body was: {loggedBody}");
                throw;
            }
        }

        private static RestResponse SendServiceRequest(RestClient client, RestRequest request, string jsonBody = null)
        {
            // RestSharp reports transport failures in ErrorException rather than throwing, so this
            // check logs them and turns them into exceptions.
            var response = client.Execute(request);
            if (null != response.ErrorException)
            {
                LOGGER.Error($"QuoVadis request to \"{client.Options.BaseUrl}\" failed with an exception! Error message is: \"{response.ErrorMessage}\". Request body was: {jsonBody ?? "Empty"}");
                throw response.ErrorException;
            }

            // An HTTP error status becomes a plain Exception whose message includes the full
            // response content and the logged body.
            if (false == WasRequestSuccessful(response))
            {
                throw new Exception($"QuoVadis request to \"{client.Options.BaseUrl}\" failed with an error status code of {(int)response.StatusCode} (\"{response.StatusCode}\")! Response content is: {response.Content}\r\nRequest body was: {jsonBody ?? "binary"}");
            }

            return response;
        }

        /// <summary>
        /// The range is 200 to 299 inclusive: 204 counts as success, while 199 and 300 do not.
        /// </summary>
        private static bool WasRequestSuccessful(RestResponse response)
            => ((int) response.StatusCode) >= 200 & ((int) response.StatusCode) <= 299;

        /// <summary>
        /// Null becomes an empty string; any other value is escaped, so "a b&amp;c" becomes
        /// "a%20b%26c".
        /// </summary>
        private static string Encode(string value)
            => value == null ? string.Empty : Uri.EscapeDataString(value);
    }
}
