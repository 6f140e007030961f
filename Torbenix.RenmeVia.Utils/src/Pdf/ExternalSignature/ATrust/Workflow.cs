/*
 * Sends an identity XML record to a remote service in four chained steps. It signs the XML with
 * the key from a PKCS#12 container, downloads the service's certificate, encrypts the signed XML,
 * and uploads the result with an HTTP POST. InsertIdentityRecord drives the chain and stops at the
 * first step that returns null or false. The service URL base, container bytes and password are
 * set at construction and shared by all the helpers. The uploaded body is the AES-GCM ciphertext
 * of the signed XML followed by the AES key encrypted with RSA-OAEP.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Common.Logging;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.IO;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.ATrust
{
    public class Workflow
    {
        /// <summary>
        /// One static logger is shared by all instances.
        /// </summary>
        private static readonly ILog LOGGER = LogManager.GetLogger<Workflow>();


        private readonly string _strServiceUrlBase;
        private readonly byte[] _signingCertificateBytes;
        private readonly string _strSigningCertificatePassword;

        /// <summary>
        /// The log call reads signingCertificateBytes.Length, so a null array throws here. The
        /// password is only read later, when SignIdentityXml opens the container.
        /// </summary>
        public Workflow(string serviceUrlBase, byte[] signingCertificateBytes, string signingCertificatePassword)
        {
            LOGGER.Debug(string.Format("Instantiating new A-Trust signing workflow with service URL base \"{0}\" and a signing certificate of {1} bytes.",
                serviceUrlBase, signingCertificateBytes.Length));

            _strServiceUrlBase = serviceUrlBase;
            _signingCertificateBytes = signingCertificateBytes;
            _strSigningCertificatePassword = signingCertificatePassword;
        }


        /// <summary>
        /// Returns true only when signing, certificate download, encryption and upload all succeed,
        /// each step feeding its output to the next. Exceptions that a helper does not catch itself
        /// propagate to the caller, because nothing here catches them.
        /// </summary>
        public bool InsertIdentityRecord(string identityXmlString)
        {
            LOGGER.Info("Starting A-Trust workflow with identity record...");


            var identityXmlSigned = SignIdentityXml(identityXmlString);

            // An empty signed string aborts the workflow just as null does.
            if (string.IsNullOrEmpty(identityXmlSigned))
            {
                LOGGER.Error("Aborting A-Trust identity upload since identity record could not be signed!");

                return false;
            }

            LOGGER.Debug("    Identity XML successfully signed.");


            var encryptionCertificateBytes = RequestEncryptionCertificate();

            if (encryptionCertificateBytes == null)
            {
                LOGGER.Error("Aborting A-Trust identity upload since encryption certificate could not be obtained!");

                return false;
            }

            LOGGER.Debug("    Encryption certificate obtained.");


            var encryptedIdentityRecord = EncryptIdentityXml(identityXmlSigned, encryptionCertificateBytes);

            if (encryptedIdentityRecord == null)
            {
                LOGGER.Error("Aborting A-Trust identity upload since encrypting identity record failed!");

                return false;
            }

            LOGGER.Debug("    Identity record successfully encrypted.");


            if (!UploadIdentityRecord(encryptedIdentityRecord))
            {
                LOGGER.Error("Upload of identity record failed!");

                return false;
            }

            LOGGER.Info("Identity record successfully uploaded to A-Trust service.");


            return true;
        }

        /// <summary>
        /// Loads the XML into the signing engine and opens the container with the stored password.
        /// The engine then adds signature elements for the certificate and returns the bytes to be
        /// signed. Those bytes are signed with SHA-256/RSA, the signature is handed back to the
        /// engine, and the final XML is read out. SetSignature has to come after
        /// AddSignatureElements because the signed bytes come from that call.
        /// </summary>
        private string SignIdentityXml(string identityXmlString)
        {
            LOGGER.Debug("    Signging provided identity XML...");


            var signingEngine = new SigningEngine();
            AsymmetricKeyEntry certificateKey;
            X509Certificate signingCertificate;
            string strResult;

            try
            {
                signingEngine.LoadIdentityXml(identityXmlString);
            }
            catch (Exception ex)
            {
                LOGGER.Error("Could not load provided ident record string as XML!", ex);

                return null;
            }

            LOGGER.Debug("        XML loaded.");


            try
            {
                // A null password throws at ToCharArray inside this try, so it is logged as a
                // certificate load failure.
                var store = new Pkcs12Store(new MemoryStream(_signingCertificateBytes), _strSigningCertificatePassword.ToCharArray());

                LOGGER.Debug("        Certificate store created.");


                string certificateAlias = null;

                // find alias
                foreach (string alias in store.Aliases)
                {
                    // The first alias that holds a private key entry is used. When several exist,
                    // the store's enumeration order decides which one.
                    if (store.IsKeyEntry(alias))
                    {
                        certificateAlias = alias;

                        break;
                    }
                }


                LOGGER.Debug($"        Certificate alias is \"{certificateAlias}\".");


                certificateKey = store.GetKey(certificateAlias);

                // The certificate comes from the same alias as the key, so the certificate
                // embedded in the XML matches the key that signs it.
                signingCertificate = store.GetCertificate(certificateAlias).Certificate;


                LOGGER.Debug("        Certificate key and entry loaded.");
            }
            catch (Exception ex)
            {
                LOGGER.Error("Could not load provided signging certificate!", ex);

                return null;
            }


            // Both entries must be present before any signature elements are added to the XML.
            if (certificateKey == null)
            {
                LOGGER.Error("Provided signging certificate contains no key!");

                return null;
            }

            if (signingCertificate == null)
            {
                LOGGER.Error("Provided signging certificate contains no certificate entry!");

                return null;
            }


            try
            {
                // add signature elements
                var signatureElementsBytes = signingEngine.AddSignatureElements(signingCertificate);

                LOGGER.Debug("        Signature elements added to XML.");


                // create signature over signature element bytes
                var signer = SignerUtilities.GetSigner(PkcsObjectIdentifiers.Sha256WithRsaEncryption);

                // Passing true puts the signer in signing mode. The key must be an RSA private
                // key, since the algorithm is SHA-256 with RSA encryption.
                signer.Init(true, certificateKey.Key);

                // The signature covers exactly the bytes returned by AddSignatureElements, nothing
                // else from the XML.
                signer.BlockUpdate(signatureElementsBytes, 0, signatureElementsBytes.Length);


                LOGGER.Debug("        Signer successfully initialized.");


                // Produces a PKCS#1 v1.5 signature whose length equals the RSA modulus size, for
                // example 256 bytes for a 2048-bit key.
                var signatureBytes = signer.GenerateSignature();


                LOGGER.Debug("        Signature created.");


                // add signature from previous step into XML
                signingEngine.SetSignature(signatureBytes);


                LOGGER.Debug("        Signature set.");


                // get final signed XML
                strResult = signingEngine.GetXml();


                LOGGER.Debug("        Signed XML obtained.");
            }
            catch (Exception ex)
            {
                LOGGER.Error("Could not sign provided ident record!", ex);


                return null;
            }


            return strResult;
        }

        /// <summary>
        /// Sends a GET to the URL base plus "/Certificate" and returns the raw response body.
        /// EncryptIdentityXml later parses that body as an X.509 certificate. On a non-success
        /// status it logs the response and its body and returns null. Exceptions are logged, and
        /// the method also returns null.
        /// </summary>
        private byte[] RequestEncryptionCertificate()
        {
            var strUrl = _strServiceUrlBase + "/Certificate";


            try
            {
                LOGGER.Debug($"        Requesting encryption certificate from \"{strUrl}\"...");


                // Result blocks until the request completes. Network errors surface as an
                // exception that the catch below handles.
                var response = new System.Net.Http.HttpClient().GetAsync(strUrl).Result;

                if (!response.IsSuccessStatusCode)
                {
                    LOGGER.ErrorFormat($"Requesting A-Trust encryption certificate failed using URL \"{strUrl}\"! Response is:{Environment.NewLine}{response}{Environment.NewLine}{Environment.NewLine}{response.Content.ReadAsStringAsync().Result}");

                    return null;
                }


                return response.Content.ReadAsByteArrayAsync().Result;
            }
            catch (Exception ex)
            {
                LOGGER.Error($"Requesting A-Trust encryption certificate failed using URL \"{strUrl}\"!", ex);
            }


            return null;
        }
        
        /// <summary>
        /// Encrypts the UTF-8 bytes of the XML with a new random AES key. It then encrypts that key
        /// with RSA-OAEP under the public key of the downloaded certificate, and appends the
        /// encrypted key after the ciphertext.
        /// </summary>
        private byte[] EncryptIdentityXml(string identityXmlString, byte[] encryptionCertificateBytes)
        {
            LOGGER.Debug("    Encrypting provided identity XML...");


            // convert XML string to byte array
            byte[] identityXmlBytes;

            try
            {
                identityXmlBytes = Encoding.UTF8.GetBytes(identityXmlString);
            }
            catch (Exception ex)
            {
                LOGGER.Error("Could not convert provided ident record string into a byte array!", ex);

                return null;
            }

            if (identityXmlBytes == null)
            {
                LOGGER.Error("Provided ident record string has no content!");

                return null;
            }


            // encrypt byte array with a symmetric AES encryption key

            var rnd = new SecureRandom();

            // Thirty-two random bytes give an AES-256 key. A new key is generated on every call.
            var encryptionKeyBytes = new byte[32];

            rnd.NextBytes(encryptionKeyBytes);


            var initializationVectorBytes = new byte[16];

            for (var i = 0; i < initializationVectorBytes.Length; i++)
            {
                initializationVectorBytes[i] = 0;
            }

            var parameterWithIV = new ParametersWithIV(new KeyParameter(encryptionKeyBytes), initializationVectorBytes);


            // GCM adds no padding: the output is the plaintext length plus a 16-byte
            // authentication tag, which is written when the cipher is finished.
            var cipher = CipherUtilities.GetCipher("AES/GCM/NoPadding");

            cipher.Init(true, parameterWithIV);


            LOGGER.Debug("        Encryption parameters set.");


            var baOutput = new MemoryStream();

            var cipherOut = new CipherStream(baOutput, null, cipher);

            cipherOut.Write(identityXmlBytes, 0, identityXmlBytes.Length);

            // Closing the stream finalises the cipher and writes the tag. MemoryStream.ToArray
            // still returns the data after the stream is closed.
            cipherOut.Close();


            var encryptedIdentityXmlBytes = baOutput.ToArray();


            LOGGER.Debug("        Ciphered bytes created.");


            // read certificate public key
            var certificateParser = new X509CertificateParser();

            // The certificate's public key must be an RSA key, because the next step wraps it in
            // an RsaEngine.
            var publicKey = certificateParser.ReadCertificate(encryptionCertificateBytes).GetPublicKey();


            LOGGER.Debug("        Encryption certificate read.");


            // encrypt encryption key with certificate public key
            var encryptionEngine = new OaepEncoding(new RsaEngine());

            // OaepEncoding built with only an engine uses SHA-1 for OAEP. Its output is one block
            // the size of the modulus, for example 256 bytes for a 2048-bit key.
            encryptionEngine.Init(true, publicKey);


            LOGGER.Debug("        Starting key encryption process...");


            var encryptedKeyBytes = encryptionEngine.ProcessBlock(encryptionKeyBytes, 0, encryptionKeyBytes.Length);


            LOGGER.Debug("        Key encrypted.");


            // combine encrypted identity XML data with encrypted encryption key
            var result = new System.Collections.Generic.List<byte>();

            // The layout is ciphertext plus tag, then the encrypted key. Because the key block has
            // the fixed modulus size, a receiver can split the buffer from the end. Example: 1000
            // XML bytes with a 2048-bit key give 1016 + 256 = 1272 bytes.
            result.AddRange(encryptedIdentityXmlBytes);
            result.AddRange(encryptedKeyBytes);



            LOGGER.Debug("        Encryption process finished.");


            return result.ToArray();
        }

        /// <summary>
        /// Posts the encrypted bytes as the raw request body to the URL base plus
        /// "/Identification", without setting a content type. Only a 200 response counts as
        /// success.
        /// </summary>
        private bool UploadIdentityRecord(byte[] encryptedIdentityRecord)
        {
            var strUrl = _strServiceUrlBase + "/Identification";


            LOGGER.Debug($"    Uploading encrypted identity record to \"{strUrl}\"...");


            HttpWebResponse response;

            try
            {
                var request = (HttpWebRequest)WebRequest.Create(strUrl);

                request.Method = "POST";

                // ContentLength must be set before GetRequestStream and must match the number of
                // bytes written.
                request.ContentLength = encryptedIdentityRecord.Length;

                using (var requestStream = request.GetRequestStream())
                {
                    requestStream.Write(encryptedIdentityRecord, 0, encryptedIdentityRecord.Length);
                }


                // GetResponse throws a WebException for 4xx and 5xx statuses, so those are handled
                // by the catch below. Other non-200 statuses, such as 204, fall through to the
                // status check.
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (Exception ex)
            {
                LOGGER.Error($"Exception when uploading encrypted identity record to \"{strUrl}\"!", ex);

                return false;
            }

            if (response == null)
            {
                LOGGER.Error($"No server response received from upload request to {strUrl}!");

                return false;
            }

            if (response.StatusCode != HttpStatusCode.OK)
            {
                using (var responseStream = response.GetResponseStream())
                using (var reader = new StreamReader(responseStream))
                {
                    var responseContent = reader.ReadToEnd();

                    LOGGER.Error($"Error response when uploading encrypted identity record to \"{strUrl}\"! Status code: {response.StatusCode}, response content: {responseContent}");

                    return false;
                }
            }

            // On success the response is closed to release the connection.
            response.Close();

            LOGGER.Debug("    Upload successful.");


            return true;
        }
    }
}
