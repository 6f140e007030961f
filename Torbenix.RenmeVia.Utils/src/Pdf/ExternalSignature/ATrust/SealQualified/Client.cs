using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using Common.Logging;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.ATrust.SealQualified
{

    /// <summary>
    /// Signs a hash with a given authentication certificate using the Association for Electronic 
    /// Business Transactions Austria (ATrust) a.sign service.
    /// </summary>
    public class Client
    {
        #region constants ...................................................................

        /// <summary>
        /// Instance logger.
        /// </summary>
        private static readonly ILog LOGGER = LogManager.GetLogger<Client>();

        #endregion constants ................................................................

        #region data fields .................................................................

        /// <summary>
        /// Private key of the authentication certificate.
        /// </summary>
        private AsymmetricKeyParameter _authenticationCertificatePrivateKey;

        /// <summary>
        /// The client's authentication certificate.
        /// </summary>
        private X509Certificate _authenticationCertificate;

        /// <summary>
        /// Base URL of the service implementation.
        /// </summary>
        private readonly string _baseurl;

        #endregion data fields ..............................................................

        /// <summary>
        /// Initializes an a.sign Seal Qualified client for the specified service endpoint. 
        /// Init(byte[], string) has to be called to further initialize the client before it can be used for signing.
        /// </summary>
        /// <param name="serviceEndpoint">Service endpoint to a.sign Seal Qualified, e.g. "https://hs-abnahme.a-trust.at/SealQualified/v1" or "https://seal.a-trust.at/SealQualified/v1".</param>
        public Client(string serviceEndpoint)
        {
            // The endpoint is logged before TLS is set up, so the log shows which service was
            // targeted even if construction fails.
            LOGGER.Debug($"Instantiating new A-Trust a.sign Seal Qualified client for service endpoint \"{serviceEndpoint}\"...");
            // ensure proper TLS version
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // Trimming the trailing slash keeps URLs built later as _baseurl + "/Sign/..." from
            // containing a double slash.
            _baseurl = serviceEndpoint.TrimEnd(new char[] { '/' }); // removes possibly available trailing slash

            // Both fields stay null until Init succeeds, and Sign refuses to run while either is
            // null.
            _authenticationCertificatePrivateKey = null;
            _authenticationCertificate = null;
        }

        /// <summary>
        /// Initializes the instance with a given a.sign authentication certificate (PFX). Call this method after
        /// the Client constructor has been called and prior to any call of Sign(byte[]).
        /// </summary>
        /// <param name="authenticationCertificateBytes">The array of bytes of the PFX certificate.</param>
        /// <param name="authenticationCertificatePassword">The password of the provided PFX certificate.</param>
        /// <exception cref="ArgumentNullException">If any argument is null, see individual parameter documentation.</exception>
        public void Init(byte[] authenticationCertificateBytes, string authenticationCertificatePassword)
        {           
            LOGGER.Debug("  Reading provided client authentication certificate...");

            // Clearing first means a failed re-Init never leaves a key from an earlier certificate
            // paired with a new one.
            _authenticationCertificatePrivateKey = null;
            _authenticationCertificate = null;

            MemoryStream authenticationCertificateStream = new MemoryStream(authenticationCertificateBytes);

            // load PKC\#12/PFX certificate
            Pkcs12Store crtStore = new Pkcs12Store();
            // A null password throws NullReferenceException here, before the store is read.
            crtStore.Load(authenticationCertificateStream, authenticationCertificatePassword.ToCharArray());
            // get PFX private key
            foreach (string crtAlias in crtStore.Aliases)
            {
                // find private key
                if (crtStore.IsKeyEntry(crtAlias))
                {
                    // Only the first key entry is used; any further keys in the PFX are ignored.
                    _authenticationCertificatePrivateKey = crtStore.GetKey(crtAlias).Key;
                    break;
                }
            }
            // get PFX certificate
            foreach (string crtAlias in crtStore.Aliases)
            {
                // If no key entry was found, the private key is null and
                // VerifyAuthenticationCertificateKeys throws ArgumentNullException on the first
                // alias. Every certificate whose public key matches is taken, so the last matching
                // alias wins.
                if (VerifyAuthenticationCertificateKeys(crtStore.GetCertificate(crtAlias).Certificate.GetPublicKey(), _authenticationCertificatePrivateKey))
                {
                    _authenticationCertificate = crtStore.GetCertificate(crtAlias).Certificate;
                }
            }

            // A null certificate here means no certificate in the PFX matched the private key.
            if (_authenticationCertificate == null)
            {
                throw new Exception("Could not load authentication certificate!");
            }
            else
            {
                LOGGER.Debug($"  Provided client authentication certificate successfully loaded.");
            }
        }

        /// <summary>
        /// Verifies an authentication certificate using a RSA private and public key pair.
        /// </summary>
        /// <param name="publicKey">The RSA public key.</param>
        /// <param name="privateKey">The RSA private key.</param>
        /// <returns>True if verification is successful, otherwise false.</returns>
        /// <exception cref="ArgumentNullException">If either is null, see individual parameter documentation.</exception>
        private static bool VerifyAuthenticationCertificateKeys(AsymmetricKeyParameter publicKey, AsymmetricKeyParameter privateKey)
        {
            LOGGER.Debug($"  Verifying authentication certificate keys...");

            if (publicKey == null)
            {
                throw new ArgumentNullException("publicKey");
            }
            if (privateKey == null)
            {
                throw new ArgumentNullException("privateKey");
            }

            try
            {
                // The fixed message is only a probe: a signature made with the private key must
                // verify with the public key for the two to belong together.
                SecureRandom rnd = new SecureRandom();
                // some random data to test the correspondence
                byte[] data = Encoding.UTF8.GetBytes("correspondence prove for AsymmetricKeyParameter");
                // sign with Pkcs1standard
                ISigner signer = SignerUtilities.GetSigner("SHA256withRSA");
                // ParametersWithRandom is accepted by the RSA signer; plain PKCS#1 v1.5 signing
                // does not depend on the random value.
                signer.Init(true, new ParametersWithRandom(privateKey, rnd));
                signer.BlockUpdate(data, 0, data.Length);
                byte[] signature = signer.GenerateSignature();
                // verify, by message and signature
                signer.Init(false, publicKey);
                signer.BlockUpdate(data, 0, data.Length);
                if (signer.VerifySignature(signature))
                {
                    LOGGER.Debug($"  Certificate keys valid.");
                    return true;
                }
            }
            catch (Exception e)
            {
                // Any failure, for example a non-RSA key, is logged and counted as a mismatch
                // instead of being thrown.
                LOGGER.Error("Exception during authentication certificate verification!", e);
            }
            return false;
        }

        /// <summary>
        /// Sign the provided hash with the authentication certificate, yielding a signature of the hash
        /// by the seal certificate.
        /// </summary>
        /// <param name="hashToSign">Hash to be signed.</param>
        public byte[] Sign(byte[] hashToSign)
        {
            LOGGER.Debug("  Starting actual sign process...");

            if (_authenticationCertificate == null)
            {
                throw new Exception("Authentication certificate is null!");
            }
            if (_authenticationCertificatePrivateKey == null)
            {
                throw new Exception("Private key of authentication certificate is null!");
            }

            // sign the bytes
            ISigner signer = SignerUtilities.GetSigner("SHA256withRSA");
            // The hash is signed again with SHA256withRSA, so the value sent is an RSA signature
            // over SHA-256(hash). The service uses it to check that the request comes from the
            // authentication key.
            signer.Init(true, _authenticationCertificatePrivateKey);
            signer.BlockUpdate(hashToSign, 0, hashToSign.Length);
            byte[] sigBytes = signer.GenerateSignature();

            SignatureRequest request = new SignatureRequest();
            // The service identifies the authentication certificate by its serial number written
            // in decimal.
            request.AuthSerial = _authenticationCertificate.SerialNumber.ToString(10);
            request.Hash = Convert.ToBase64String(hashToSign);
            request.HashSignature = Convert.ToBase64String(sigBytes);
            request.HashSignatureMechanism = "SHA256withRSA";

            // The path segment after /Sign/ is a fixed placeholder; only the JSON body carries the
            // request data.
            string urlString = _baseurl + "/Sign/" + HttpUtility.UrlEncode("dummy");
            LOGGER.Debug($"  Using request URL \"{urlString}\".");
            string contentString = JsonConvert.SerializeObject(request);
            LOGGER.Debug($"  Request sent is \"{contentString}\".");
            PostJson(urlString, contentString, out string responseString);
            LOGGER.Debug($"  Request returned \"{responseString}\".");
            try
            {
                // A null deserialization, for example from an empty body, is turned into an
                // exception so the catch below logs the raw response.
                SignatureResponse response = JsonConvert.DeserializeObject<SignatureResponse>(responseString) ?? 
                    throw new Exception($"Deserialized signature response is null: \"{responseString}\"!");
                // A missing Signature property makes Convert.FromBase64String throw
                // ArgumentNullException, which is logged and rethrown below.
                return Convert.FromBase64String(response.Signature);
            }
            catch
            {
                LOGGER.Error($"Could not deserialize signature response \"{responseString}\"!");
                throw;
            }
        }

        /// <summary>
        /// Does a HTTP POST with JSON content to the specified target URL and returns the received response.
        /// </summary>
        /// <param name="urlString">Target URL.</param>
        /// <param name="contentString">The JSON content to be TORBENIXTed.</param>
        /// <param name="responseString">The response as received.</param>
        /// <exception cref="ArgumentNullException">If the target URL is null or an empty string.</exception>
        /// <exception cref="ArgumentException">If the target URL is not valid.</exception>
        /// <exception cref="WebException">If the network request is not successful.</exception>
        /// <exception cref="Exception">If any other error occurs during server request respectively response.</exception>
        private static void PostJson(string urlString, string contentString, out string responseString)
        {
            responseString = null;
            byte[] byteArray = Encoding.UTF8.GetBytes(contentString);
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(new System.Uri(urlString));
                req.Method = "POST";
                // 5000 ms covers the whole request; a slower service surfaces as a WebException
                // with status Timeout.
                req.Timeout = 5000;
                req.ContentType = "application/json";
                // ContentLength must equal the UTF-8 byte count, not the string length, or the
                // request body is cut short.
                req.ContentLength = byteArray.Length;

                using (Stream stream = req.GetRequestStream())
                    stream.Write(byteArray, 0, byteArray.Length);

                using (HttpWebResponse httpResponse = (HttpWebResponse)req.GetResponse())
                using (Stream responseStream = httpResponse.GetResponseStream())
                using (StreamReader responseReader = new StreamReader(responseStream, Encoding.UTF8))
                    responseString = responseReader.ReadToEnd();
                LOGGER.Debug($"  POST request to \"{urlString}\" successful.");
            }
            catch (WebException webexception)
            {
                // Only a ProtocolError, meaning an HTTP error status, carries a response body
                // worth reading. Timeouts and connect failures have none.
                if (webexception.Status == WebExceptionStatus.ProtocolError)
                {
                    using (StreamReader streamReader = new StreamReader(((HttpWebResponse)webexception.Response).GetResponseStream(), Encoding.UTF8))
                    {
                        responseString = streamReader.ReadToEnd();
                    }
                }

                LOGGER.Error($"POST request to \"{urlString}\" failed with content \"{contentString}\"! Exception status is {webexception.Status}. {(String.IsNullOrEmpty(responseString) ? "No response content obtained." : "Response content is: " + responseString)}");
                // The request is rethrown after logging, so callers still see the original
                // WebException.
                throw;
            }
            catch
            {
                LOGGER.Error($"POST request to \"{urlString}\" failed with content \"{contentString}\"!");
                throw;
            }
        }
    }
}
