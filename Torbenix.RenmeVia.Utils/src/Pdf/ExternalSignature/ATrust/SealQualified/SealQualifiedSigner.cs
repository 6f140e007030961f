using System;
using System.Collections.Generic;
using System.IO;
using com.itextpdf.text.pdf.security;
using Common.Logging;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Torbenix.RenmeVia.Utils.Pdf.Models.Embedding.FormFields;
using Torbenix.RenmeVia.Utils.Pdf.Models.General;

namespace Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.ATrust.SealQualified
{

    /// <summary>
    /// Uses iTextSharp to create signed PDF documents using a specific hosted signature service which implements the A-Trust a.sign Seal Qualified protocol.
    /// </summary>
    public class SealQualifiedSigner
    {
        #region constants ...................................................................

        /// <summary>
        /// Instance logger.
        /// </summary>
        private static readonly ILog LOGGER = LogManager.GetLogger<SealQualifiedSigner>();

        /// <summary>
        /// Default a.sign Server Seal Qualified service endpoint, uses TLS v1.1 or v1.2.
        /// Main productive system, incurs costs.
        /// Is only available when using .NET Framework &gt;=4.5 or .NET Core &gt;=2.1.
        /// </summary>
        public const string DEFAULT_SERVICE_ENDPOINT_PROD = "https://seal.a-trust.at/SealQualified/v1";

        /// <summary>
        /// Default a.sign Server Seal Qualified service endpoint, uses TLS v1.1 or v1.2.
        /// Test system, costs free.
        /// Is only available when using .NET Framework &gt;=4.5 or .NET Core &gt;=2.1.
        /// </summary>
        public const string DEFAULT_SERVICE_ENDPOINT_TEST = "https://hs-abnahme.a-trust.at/SealQualified/v1";

        #endregion constants ................................................................

        #region private fields ..............................................................

        /// <summary>
        /// Container object for signature. Needed to embed the actual signature bytes.
        /// </summary>
        private PdfPKCS7Mod _signature;

        /// <summary>
        /// Prepared hash-to-be-signed of the document. Needed to embed the actual signature bytes.
        /// </summary>
        private byte[] _hash;

        #endregion private fields ...........................................................


        #region private readonly fields .....................................................

        /// <summary>
        /// URL of the service to sign with.
        /// </summary>
        private readonly string _serviceEndpoint;

        /// <summary>
        /// Obtained configuration value.
        /// </summary>
        private readonly byte[] _authenticateCert;

        /// <summary>
        /// Obtained configuration value.
        /// </summary>
        private readonly string _password;

        /// <summary>
        /// Obtained configuration value.
        /// </summary>
        private readonly byte[] _sealCert;

        #endregion private readonly fields ..................................................

        /// <summary>
        /// Initialize an instance using a given configuration.
        /// </summary>
        /// <param name="configuration">Hosted signature service configuration including valid certificates, signature information and default settings.</param>
        public SealQualifiedSigner(Configuration configuration)
        {
            // The endpoint is resolved first: an explicit ServiceEndpoint wins, and UseTestService
            // is looked at only when none is set.
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            string configurationType;
            if (String.IsNullOrEmpty(configuration.ServiceEndpoint))
            {
                if (configuration.UseTestService)
                {
                    _serviceEndpoint = DEFAULT_SERVICE_ENDPOINT_TEST;
                    configurationType = "DEFAULT TEST";
                }
                else
                {
                    _serviceEndpoint = DEFAULT_SERVICE_ENDPOINT_PROD;
                    configurationType = "DEFAULT PRODUCTION";
                }
            }
            else
            {
                _serviceEndpoint = configuration.ServiceEndpoint;
                configurationType = "configured";
            }
            LOGGER.Info($"Initializing a new a.sign Seal Qualified signer using {configurationType} service endpoint \"{_serviceEndpoint}\".");

            // authentication
            _authenticateCert = configuration.AuthenticationCertificateBinary ??
                throw new ArgumentNullException(nameof(configuration.AuthenticationCertificateBinary));
            // An empty password is allowed with a warning, because a PFX may be unprotected. A
            // null password fails later in Client.Init.
            _password = configuration.AuthenticationCertificatePassword;
            if (String.IsNullOrEmpty(_password))
            {
                LOGGER.Warn($"Null or empty authentication certificate password in signer configuration!");
            }
            // moved authentication certificate processing after signer instantiation

            // seal validation
            _sealCert = configuration.SealCertificateBinary ??
                throw new ArgumentNullException(nameof(configuration.SealCertificateBinary));
        }

        /// <summary>
        /// Signs a provided PDF with the hosted signature service and a prior obtained signing configuration. By default, the PDF document's 
        /// PDF/A conformance is not preserved. Set the use of the according parameter to preserve PDF/A conformance while using this method.
        /// Obviously, the signature field could be provided via a signature container instead of explicitly providing the document as bytes.
        /// Though, we'll keep it as it is for now.
        /// </summary>
        /// <param name="pdfBinary">PDF document as byte array to be signed.</param>
        /// <param name="signatureField">Optional. If specified, sign using the according signature field indicated by its AcroField name. If not specified use an invisible signature field at a random position.</param>
        /// <param name="biometrics">Optional: biometrics data to embed adjacent to the visible signature.</param>
        /// <param name="preservePdfAConformity">Set to true to preserve the already existing PDF/A conformity of the PDF document.</param>
        /// <returns>Array of bytes of the PDF document signed.</returns>
        /// <exception cref="ArgumentNullException">If the specified pdfBinary is null.</exception>
        /// <exception cref="ArgumentException">If the specified pdfBinary cannot be loaded.</exception>
        /// <exception cref="Exception">if the server interaction buildup fails or the actual signing fails.</exception>
        public byte[] SignDocument(byte[] pdfBinary, SignatureField signatureField, Biometrics biometrics, bool preservePdfAConformity)
        {
            string signatureFieldText = (signatureField != null ? $" for signature field \"{signatureField.Label}\" on page {signatureField.PageNumber} using AcroField name \"{signatureField.AcroFieldName}\"" : String.Empty);
            LOGGER.Info($"Starting a.sign Seal Qualified document signing{signatureFieldText}...");
            // This also sets _signature and _hash on the instance, so SignDocument must not run at
            // the same time on one signer.
            byte[] bytesToBeSigned = PrepareSignatureField(pdfBinary, signatureField, biometrics, preservePdfAConformity, out byte[] preparedPdfBinary, out string actualAcroFieldName);

            // sign the prepared PDF
            Client client = new Client(_serviceEndpoint);
            try
            {
                // Init is called once per document, so the PFX is parsed again for every
                // signature.
                client.Init(_authenticateCert, _password);
            }
            catch
            {
                LOGGER.Error($"Could not initialize a signing client for target system \"{_serviceEndpoint}\"!");
                throw;
            }
            // calculate a hash to-be-signed
            Sha256Digest digest = new Sha256Digest();
            // The service receives SHA-256 of the CAdES authenticated attributes. Verification in
            // VerifySignature rehashes the same bytes with SHA256withECDSA.
            digest.BlockUpdate(bytesToBeSigned, 0, bytesToBeSigned.Length);
            byte[] hashToBeSigned = new byte[digest.GetDigestSize()];
            _ = digest.DoFinal(hashToBeSigned, 0);
            // and sign that
            byte[] hashSignatureBytes = client.Sign(hashToBeSigned) ?? 
                throw new Exception($"Could not get a hash signature{signatureFieldText} from the A-Trust service!");
            // The service returns raw R||S, but the CMS container needs the DER SEQUENCE form, so
            // it is converted before embedding.
            byte[] hashSignatureBytesAsSequence = GetSignatureAsSequence(hashSignatureBytes);
            LOGGER.Debug("Hash signature obtained.");

            // _sealCert is always non-null after the constructor, so verification always runs
            // before embedding.
            if (_sealCert != null)
            {
                // extract seal certificate from received binary blob and verify the signature
                VerifySignature(bytesToBeSigned, hashSignatureBytes);
            }
            else
            {
                LOGGER.Warn($"Not verifying the signature obtained{signatureFieldText} since no seal certificate exists!");
            }

            // embed the now signed hash into the previously prepared PDF and return the result
            byte[] signedPdfBytes = EmbedSignature(preparedPdfBinary, actualAcroFieldName, hashSignatureBytesAsSequence);
            LOGGER.Info($"Document signing successful{signatureFieldText}.");
            return signedPdfBytes;
        }

        /// <summary>
        /// Verifies the ECDSA signature of a given hash using a specified public key (seal certificate).
        /// </summary>
        /// <param name="dataToSign">Original data which the signature relates to</param>
        /// <param name="signature">Signature data</param>
        /// <exception cref="ArgumentNullException">If the specified source hash value to be signed is null.</exception>
        /// <exception cref="ArgumentException">If the specified source hash value to be signed is invalid.</exception>
        /// <exception cref="Exception">If the verification fails.</exception>
        private void VerifySignature(byte[] dataToSign, byte[] signature)
        {
            LOGGER.Debug("  Verifying obtained signature bytes...");

            // extract seal certificate from received binary blob
            X509CertificateParser parser = new X509CertificateParser();
            // _sealCert must hold a single DER or PEM certificate. A PFX or certificate chain here
            // would fail to parse.
            X509Certificate certificate = parser.ReadCertificate(_sealCert);

            // parse the ASN1 structure
            byte[] signaturesByteArray = GetSignatureAsSequence(signature);

            // verify the signature for the request
            ISigner signer = SignerUtilities.GetSigner("SHA256withECDSA");
            try
            {
                // The seal certificate key must be an EC key; an RSA key makes Init throw, and the
                // error is logged and rethrown.
                signer.Init(false, certificate.GetPublicKey());
                signer.BlockUpdate(dataToSign, 0, dataToSign.Length);
            }
            catch
            {
                LOGGER.Error($"Exception in signature verification!");
                throw;
            }
            // A false result aborts signing before embedding, so a signature that does not match
            // the seal key never reaches the PDF.
            if (!signer.VerifySignature(signaturesByteArray))
            {
                throw new Exception("Signature bytes verification failed!");
            }
            LOGGER.Debug("  Signature bytes successfully verified.");
        }

        /// <summary>
        /// Prepares the document's AcroField for subsequent signing.
        /// </summary>
        /// <param name="pdfBinary">PDF document as array of bytes.</param>
        /// <param name="signatureField">Optional. If specified, uses the according signature field. If not specified takes a random one.</param>
        /// <param name="biometrics">Optional. Biometrics data for the signature image.</param>
        /// <param name="preservePdfAConformity">Indicates if PDF/A conformity of the provided PDF document shall be preserved.</param>
        /// <param name="preparedPdfBinary">PDF document as array of bytes prepared for signing process. Signature field ready to use and data to be signed calculated.</param>
        /// <param name="actualAcroFieldName">Actual AcroField name of the signature field used.</param>
        /// <returns>The data to the signature will be returned and should be then signed. It is also returned the PDF stream input prepared with a signature field inside. </returns>
        private byte[] PrepareSignatureField(byte[] pdfBinary, SignatureField signatureField, Biometrics biometrics, bool preservePdfAConformity, out byte[] preparedPdfBinary, out string actualAcroFieldName)
        {
            // extract seal certificate from received binary blob
            using (System.Security.Cryptography.X509Certificates.X509Certificate2 sealCert = new System.Security.Cryptography.X509Certificates.X509Certificate2(_sealCert))
            using (PdfReader reader = new PdfReader(pdfBinary))
            using (MemoryStream outputMemoryStream = new MemoryStream())
            using (PdfStamper signatureStamper = General.GetSignatureStamper(reader, outputMemoryStream, preservePdfAConformity))
            {
                // The chain holds only the seal certificate; no intermediate certificates are
                // embedded in the signature.
                X509Certificate cert = DotNetUtilities.FromX509Certificate(sealCert);
                List<X509Certificate> chain = new List<X509Certificate>();
                chain.Add(cert);

                LOGGER.Debug("  Preparing Adobe signature field in document...");

                // step one - preparation
                PdfSignatureAppearance sap = signatureStamper.SignatureAppearance;
                if (signatureField != null)
                {
                    // reuse visible signature field
                    Signing.SaveSignatureIntoAcroField(signatureField, biometrics, reader, signatureStamper); //fill out other fields then exist (location, image, name of signer)
                    // Reread after the call in case filling the AcroField changed or replaced the
                    // stamper's signature appearance.
                    sap = signatureStamper.SignatureAppearance;
                    actualAcroFieldName = signatureField.AcroFieldName;
                }
                else
                {
                    // create non-visible signature
                    actualAcroFieldName = Guid.NewGuid().ToString();
                    LOGGER.Debug($"  Using randomly generated AcroField name \"{actualAcroFieldName}\".");
                    // A zero-size rectangle on page 1 makes the field invisible while still giving
                    // it a name that EmbedSignature can find later.
                    sap.SetVisibleSignature(new Rectangle(0, 0), 1, actualAcroFieldName);
                }
                
                sap.Certificate = chain[0];

                // The blank container reserves space and writes the signature dictionary
                // (adbe.pkcs7.detached filter plus ETSI.CAdES.detached subfilter) without signing.
                IExternalSignatureContainer external = new ExternalBlankSignatureContainer(PdfName.ADOBE_PPKLITE, PdfName.ETSI_CADES_DETACHED);

                // Sign dictionary with measured signature size
                MakeSignature.SignExternalContainer(sap, external, 32767);

                // beware; naming is a bit unclear: originally, the Digest property is 
                // used to calculate the bytes-to-be-signed for the signature value
                // calculation and is not the actual hash that is included therein;
                // but this distinction is important here since we overwrite the
                // bytes-to-be-signed for seal embedment and therefore must retain
                // the actual signature inclusion digest as PKCS#7 object member "_hash"
                byte[] hashToBeSigned = DigestAlgorithms.Digest(sap.GetRangeStream(), "SHA256");

                // step two - calculate the hash for signing; use adapted method to support ECDSA
                PdfPKCS7Mod signature = new PdfPKCS7Mod(null, chain, "SHA256", false);
                // The authenticated attributes include the document digest; these are the bytes
                // the seal service really signs.
                byte[] bytesToBeSigned = signature.getAuthenticatedAttributeBytes(hashToBeSigned, null, null, CryptoStandard.CADES);

                // save temporary results to instance fields
                _signature = signature;
                // _hash must be the same document digest as above, because EmbedSignature rebuilds
                // the authenticated attributes from it. Any other value breaks the signed
                // attribute hash.
                _hash = hashToBeSigned;

                // return results
                preparedPdfBinary = outputMemoryStream.ToArray();
                return bytesToBeSigned;
            }
        }

        /// <summary>
        /// Embeds a received ECDSA signature value into a provided prepared PDF document signature field.
        /// </summary>
        /// <param name="preparedPdfBinary">Array of bytes of prepared PDF document signature to embed the signature value into.</param>
        /// <param name="acroFieldName">AcroField name of the embedding location.</param>
        /// <param name="signedBytes">The obtained signature value to be embedded.</param>
        /// <returns>Array of bytes of PDF document including the completely embedded signature.</returns>
        /// <exception cref="Exception">If the embedment fails.</exception>
        private byte[] EmbedSignature(byte[] preparedPdfBinary, string acroFieldName, byte[] signedBytes)
        {
            try
            {
                // The external digest is the signature value in DER SEQUENCE form, with ECDSA as
                // the encryption algorithm.
                _signature.SetExternalDigest(signedBytes, null, "ECDSA");
                byte[] encodedPKCS7 = _signature.GetEncodedPKCS7(_hash, null, null, null, CryptoStandard.CADES);
                using (PdfReader signedPdfReader = new PdfReader(preparedPdfBinary))
                using (MemoryStream finalPdfOut = new MemoryStream())
                {
                    IExternalSignatureContainer external = new MyExternalSignatureContainer(encodedPKCS7);
                    // The PKCS#7 bytes must fit in the 32767 bytes reserved in
                    // PrepareSignatureField, or the deferred signing fails.
                    MakeSignature.SignDeferred(signedPdfReader, acroFieldName, finalPdfOut, external);
                    return finalPdfOut.ToArray();
                }
            }
            catch
            {
                LOGGER.Error($"Exception when trying to embed the received signature into signature field \"{acroFieldName}\"!");
                throw;
            }
        }

        /// <summary>
        /// Converts a binary R||S sequence to its ASN.1 structure equivalent.
        /// </summary>
        /// <param name="signature">Array of bytes which R||S signature is used for conversion.</param>
        /// <returns>Array of bytes containing converted R||S sequence which represents ECDSA signature on prime curves.</returns>
        internal static byte[] GetSignatureAsSequence(byte[] signature)
        {
            // The value is split evenly, so the length must be even. For example, 64 bytes from
            // P-256 gives R = bytes 0 to 31 and S = bytes 32 to 63, each read as an unsigned
            // integer.
            int count = signature.Length / 2;
            BigInteger r = new BigInteger(1, signature, 0, count);
            BigInteger s = new BigInteger(1, signature, count, count);
            return new DerSequence(new Asn1Encodable[] { new DerInteger(r), new DerInteger(s) }).GetDerEncoded();
        }
        /// <summary>
        /// Wrapper helper which simply returns the externally calculated result.
        /// </summary>
        private class MyExternalSignatureContainer : IExternalSignatureContainer
        {
            private readonly byte[] _signedBytes;

            public MyExternalSignatureContainer(byte[] signedBytes)
            {
                _signedBytes = signedBytes;
            }

            public byte[] Sign(Stream data)
            {
                // The range stream is ignored because the CMS container was already computed over
                // the prepared document.
                return _signedBytes;
            }

            public void ModifySigningDictionary(PdfDictionary signDic)
            {
            }
        }
    }
}
