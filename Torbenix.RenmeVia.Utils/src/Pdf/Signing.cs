using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using com.itextpdf.text.pdf.security;
using Common.Logging;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Torbenix.RenmeVia.Utils.Graphics;
using Torbenix.RenmeVia.Utils.Helpers;
using Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.ATrust.SealQualified;
using Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.SwisscomAis.Static;
using Torbenix.RenmeVia.Utils.Pdf.Helpers;
using Torbenix.RenmeVia.Utils.Pdf.Models.Embedding.FormFields;
using Torbenix.RenmeVia.Utils.Pdf.Models.General;
using Configuration = Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.ATrust.SealQualified.Configuration;
using HashAlgorithm = Net.Pkcs11Interop.PDF.HashAlgorithm;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using Rectangle = iTextSharp.text.Rectangle;
using Image = System.Drawing.Image;


namespace Torbenix.RenmeVia.Utils.Pdf
{
    public static class Signing
    {
        private static readonly ILog LOGGER = LogManager.GetLogger(typeof(Signing));

        private class MyExternalSignatureContainer : IExternalSignatureContainer
        {
            private readonly byte[] _signedBytes;

            public MyExternalSignatureContainer(byte[] signedBytes)
            {
                _signedBytes = signedBytes;
            }

            public byte[] Sign(Stream data)
            {
                return _signedBytes;
            }

            public void ModifySigningDictionary(PdfDictionary signDic)
            {
            }
        }

        #region Embedding a new form field with a signature

        /// <summary>
        /// Signs a document by embedding a signature field holding an optional image and corresponding biometrics
        /// at a certain position in the document and digitally signing it using a certificate with a private key set.
        /// </summary>
        /// <param name="pdf">Document to (digitally) sign.</param>
        /// <param name="signingCertificate">Certificate with private key for signing.</param>
        /// <param name="signatureField">Description of the signature field to place in the document.</param>
        /// <param name="biometrics">Optional properties for storing biometric information with the signature.</param>
        /// <param name="addLtvData">Whether to add long-term validation data to the document as an adjustment to its signature.</param>
        /// <param name="preservePdfAConformity">If <code>true</code>, signed document will have the same PDF/A conformity as the provided document.
        /// If <code>false</code>, signed document <em>will</em> have (transparent) signature appearances to allow for easier switching signatures.</param>
        /// <returns>Signed document in byte array.</returns>
        public static byte[] PlaceSignature(byte[] pdf, X509Certificate2 signingCertificate,
            SignatureField signatureField, Biometrics biometrics, bool addLtvData, bool preservePdfAConformity)
        {
            LOGGER.Info("        Embedding signature field \"" + signatureField.Label + "\" into document...");
            if (!preservePdfAConformity)
            {
                LOGGER.Info(
                    "        Preserving a possible PDF/A conformity of the document is not requested. Signed document will NOT be PDF/A conform to allow transparent signature appearances.");
            }

            try
            {
                using (var signedPdfAsStream = new MemoryStream())
                {
                    // Initializing PDF reader...
                    var reader = new PdfReader(pdf);
                    var conformityLevel = default(PdfAConformanceLevel);
                    // Using a PDF/A stamper is only required if the document to sign is PDF/A conform.
                    // So determine PDF/A conformity of the given document first and then sign it.
                    var pdfAdjustedForSignature = preservePdfAConformity && General.CheckDocumentIsPdfA(reader, out conformityLevel);
                    var signingFailed = false;
                    if (pdfAdjustedForSignature)
                    {
                        // Set up selective PDF/A conformance signature so not to invalidate an eventual existing signature
                        var stamper = PdfAStamper.CreateSignature(reader, signedPdfAsStream, '\0', null, true,
                            conformityLevel);
                        SaveSignatureIntoAcroField(signatureField, biometrics, reader, stamper);
                        signingFailed = !SignPdf(stamper, signingCertificate, false);
                        if (signingFailed)
                        {
                            LOGGER.Warn("Signing document after embedding signature field \"" + signatureField.Label +
                                        "\" not successful using a PDF/A stamper. Discarding stamper and trying again without PDF/A conformance.");
                            reader.Dispose();
                            // Need a new reader since it will have been modified by now!
                            reader = new PdfReader(pdf);
                        }
                    }

                    if (!pdfAdjustedForSignature | signingFailed)
                    {
                        var stamper = PdfStamper.CreateSignature(reader, signedPdfAsStream, '\0', null, true);
                        SaveSignatureIntoAcroField(signatureField, biometrics, reader, stamper);
                        SignPdf(stamper, signingCertificate, true);
                    }

                    reader.Dispose();
                    if (addLtvData)
                    {
                        return AddLtvData(signedPdfAsStream, preservePdfAConformity);
                    }

                    LOGGER.Debug("        NOT adding LTV data to PDF since not requested.");
                    return signedPdfAsStream.ToArray();
                }
            }
            catch
            {
                LOGGER.Error(
                    $"Embedding signature field \"{signatureField.Label}\" failed using certificate \"{signingCertificate?.FriendlyName}\" (subject \"{signingCertificate?.Subject}\", issuer \"{signingCertificate?.Issuer}\", valid until {signingCertificate?.NotAfter})!");
                throw;
            }
        }

        private static bool SignPdf(PdfStamper stamper, X509Certificate2 signingCertificate, bool throwException)
        {
            var retVal = false;
            if (signingCertificate == null)
            {
                throw new Exception("No signing certificate defined for internal signature service!");
            }

            if (signingCertificate.PrivateKey == null)
            {
                throw new Exception("Certificate \"" + signingCertificate.FriendlyName + "\" (subject \"" +
                                    signingCertificate.Subject + "\") contains no private key!");
            }

            LOGGER.Debug("        Preparing signing of document with certificate \"" +
                         signingCertificate.FriendlyName + "\" (subject \"" + signingCertificate.Subject + "\")...");

            // this is obligatory, but you can additionally insert more certificates containing the CA and intermediate certificate your cert.
            var chain = new[] {DotNetUtilities.FromX509Certificate(signingCertificate)};
            var key = DotNetUtilities.GetKeyPair(signingCertificate.PrivateKey).Private;
            LOGGER.Debug("        Private key obtained. Signing the document...");
            try
            {
                MakeSignature.SignDetached(stamper.SignatureAppearance, new PrivateKeySignature(key, "SHA-256"), chain,
                    null, null, null, 0, CryptoStandard.CADES);
                LOGGER.Info("        Document successfully signed with certificate \"" + signingCertificate.FriendlyName +
                            "\" (subject \"" + signingCertificate.Subject + "\").");
                retVal = true;
            }
            catch (Exception e)
            {
                if (throwException)
                {
                    throw;
                }

                LOGGER.Warn("Exception occurred when trying to apply a signature with certificate \"" +
                            signingCertificate.FriendlyName + "\" (subject \"" + signingCertificate.Subject +
                            "\")! Will need a retry:", e);
            }

            return retVal;
        }

        /// <summary>
        /// Signs a document by embedding a signature field holding an optional image and corresponding biometrics
        /// at a certain position in the document and digitally signing it externally.
        /// </summary>
        /// <param name="pdf">Document to (digitally) sign.</param>
        /// <param name="signatureField">Description of the signature field to place in the document.</param>
        /// <param name="biometrics">Optional properties for storing biometric information with the signature.</param>
        /// <param name="signatureServiceConfiguration">Configuration for the external signature service.</param>
        /// <param name="preservePdfAConformity">If <code>true</code>, signed document will have the same PDF/A conformity as the provided document.
        /// If <code>false</code>, signed document <em>will</em> have (transparent) signature appearances to allow for easier switching signatures.</param>
        /// <returns>Signed document in byte array.</returns>
        public static byte[] PlaceSignatureUsingATrustSealQualified(byte[] pdf,
            SignatureField signatureField,
            Biometrics biometrics,
            Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.ATrust.SealQualified.Configuration signatureServiceConfiguration,
            bool preservePdfAConformity)
        {
            LOGGER.Info(
                $"        Embedding signature field \"{signatureField?.Label}\" on page {signatureField?.PageNumber} using the ATrustSealQualified service...");
            try
            {
                var signer = new SealQualifiedSigner(signatureServiceConfiguration);
                return signer.SignDocument(pdf, signatureField, biometrics, preservePdfAConformity);
            }
            catch
            {
                LOGGER.Error(
                    $"Embedding signature field \"{signatureField?.Label}\" on page {signatureField?.PageNumber} failed using the ATrustSealQualified service!");
                throw;
            }
        }

        /// <summary>
        /// Signs a document by embedding a signature field holding an optional image and corresponding biometrics
        /// at a certain position in the document and digitally signing it externally.
        /// </summary>
        /// <param name="pdf">Document to (digitally) sign.</param>
        /// <param name="signatureField">Description of the signature field to place in the document.</param>
        /// <param name="biometrics">Optional properties for storing biometric information when signing the document.</param>
        /// <param name="signatureServiceConfiguration">Configuration for the external signature service.</param>
        /// <param name="preservePdfAConformity">If <code>true</code>, signed document will have the same PDF/A conformity as the provided document.
        /// If <code>false</code>, signed document <em>will</em> have (transparent) signature appearances to allow for easier switching signatures.</param>
        /// <returns>Signed document in byte array.</returns>
        public static byte[] PlaceSignatureUsingSwisscomAisStatic(byte[] pdf,
            SignatureField signatureField, Biometrics biometrics,
            Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.SwisscomAis.Static.Configuration signatureServiceConfiguration,
            bool preservePdfAConformity)
        {
            LOGGER.Info(
                $"        Embedding signature field \"{signatureField.Label}\" on page {signatureField.PageNumber} using Swisscom AIS service with a static certificate...");
            try
            {
                return Workflow.SignDocument(pdf, signatureServiceConfiguration, signatureField, biometrics,
                    preservePdfAConformity);
            }
            catch
            {
                LOGGER.Error(
                    $"Embedding signature field \"{signatureField.Label}\" on page {signatureField.PageNumber} failed using Swisscom AIS service with a static certificate!");
                throw;
            }
        }

        #endregion

        #region Signing an existing PDF with an invisible signature

        /// <summary>
        /// Signs a PDF invisibly using an existing certificate.
        /// </summary>
        /// <param name="pdf">Document to sign.</param>
        /// <param name="certificate">Certificate to use for signing (incl. any certificates in the certificate chain).</param>
        /// <param name="preservePdfAConformity">Whether to sign PDF so as to preserve an already existing PDF/A conformity (if existing).</param>
        /// <param name="hashAlgorithm">Hash algorithm to use. Currently directly supported values: "SHA256", "SHA384", "SHA512"</param>
        /// <param name="cryptoStandard">Cryptographic standard to use. Currently supported values: "CADES" and "CMS" (default)</param>
        /// <param name="addLtvData">Set to <c>true</c> to add validation data for embedding with CAdES-LTA profile.</param>
        /// <returns>Byte array holding the signed document.</returns>
        public static byte[] SignPdfInvisibly(byte[] pdf, X509Certificate2 certificate, bool preservePdfAConformity,
            string hashAlgorithm = null, string cryptoStandard = null, bool addLtvData = false)
        {
            try
            {
                LOGGER.Info("Signing PDF with an invisible signature using a certificate object and " +
                            (!string.IsNullOrEmpty(hashAlgorithm) ? hashAlgorithm : "default") +
                            " hash algorithm and " +
                            (!string.IsNullOrEmpty(cryptoStandard) ? cryptoStandard : "default") +
                            " crypto standard...");
                var parser = new X509CertificateParser();
                var chain = new[] {parser.ReadCertificate(certificate.RawData)};
                var externalSignature = new X509CertificateSignature(certificate, hashAlgorithm ?? "SHA-256");
                LOGGER.Debug("  Certificate successfully read. Now signing document...");
                pdf = SignPdfInvisibly(pdf, externalSignature, chain, cryptoStandard, addLtvData, preservePdfAConformity);
                LOGGER.Info("Document successfully signed with certificate \"" +
                            certificate.FriendlyName + "\" (subject \"" +
                            certificate.Subject + "\").");
                return pdf;
            }
            catch
            {
                LOGGER.Error("Exception when trying to sign document with certificate \"" +
                             certificate.FriendlyName + "\" (subject \"" +
                             certificate.Subject + "\").");
                throw;
            }
        }

        /// <summary>
        /// Signs a PDF invisibly using a PFX certificate file.
        /// </summary>
        /// <param name="pdf">Document to sign.</param>
        /// <param name="certificate">Certificate file to use for signing (incl. any certificates in the certificate chain).</param>
        /// <param name="password">Password required to access the certificate file.</param>
        /// <param name="preservePdfAConformity">Whether to sign PDF so as to preserve an already existing PDF/A conformity (if existing).</param>
        /// <param name="hashAlgorithm">Hash algorithm to use. Currently directly supported values: "SHA256", "SHA384", "SHA512".</param>
        /// <param name="cryptoStandard">Cryptographic standard to use. Currently supported values: "CADES" and "CMS" (default).</param>
        /// <param name="addLtvData">Set to <c>true</c> to add validation data for embedding with CAdES-LTA profile.</param>
        /// <returns>Byte array holding the signed document.</returns>
        public static byte[] SignPdfInvisibly(byte[] pdf, byte[] certificate, string password,
            bool preservePdfAConformity, string hashAlgorithm = null, string cryptoStandard = null, bool addLtvData = false)
        {
            LOGGER.Info("Signing PDF with an invisible signature using a certificate binary and " +
                        (!string.IsNullOrEmpty(hashAlgorithm) ? hashAlgorithm : "default") +
                        " hash algorithm and " +
                        (!string.IsNullOrEmpty(cryptoStandard) ? cryptoStandard : "default") +
                        " crypto standard...");

            using (var stream = new MemoryStream(certificate))
            {
                // PKCS#12 crypto store (aka PFX), e.g. for by b-trust or Evrotrust, where the password provided is the secret key of the file
                var store = new Pkcs12Store(stream, password.ToCharArray());
                // The PFX contains exactly one entry that has the private key
                var enumerator = store.Aliases.GetEnumerator();
                string alias = null;
                while (enumerator.MoveNext())
                {
                    alias = (string) enumerator.Current;
                    if (store.IsKeyEntry(alias))
                    {
                        break;
                    }
                }

                // Get cert chain from the store
                var certificateEntries = store.GetCertificateChain(alias);
                var chain = new Org.BouncyCastle.X509.X509Certificate[certificateEntries.Length];
                for (var k = 0; k < certificateEntries.Length; ++k)
                {
                    chain[k] = certificateEntries[k].Certificate;
                }

                // Get private key from the store
                var externalSignature =
                    new PrivateKeySignature(store.GetKey(alias).Key, hashAlgorithm ?? "SHA-256");

                LOGGER.Debug("  Certificate successfully read. Now signing document...");
                return SignPdfInvisibly(pdf, externalSignature, chain, cryptoStandard, addLtvData, preservePdfAConformity);
            }
        }

        #endregion

        #region Signing an existing PDF with a visible signature stamp

        /// <summary>
        /// Signs a PDF with a visible signature using an existing certificate.
        /// </summary>
        /// <param name="pdf">Document to sign.</param>
        /// <param name="certificate">Certificate to use for signing (incl. any certificates in the certificate chain).</param>
        /// <param name="preservePdfAConformity">Whether to sign PDF so as to preserve an already existing PDF/A conformity (if existing).</param>
        /// <param name="signatureFieldName">Optional name of the form field to use when adding a signature to this document. If passed, must not end with a dot character.</param>
        /// <param name="stampPageNumber">Optional page number (1-indexed) on which to place the signature stamp. If not passed, the last page will be chosen.</param>
        /// <param name="stampGeometry">Optional geometry (vertically flipped, i.e. left/top is lower left corner of the page) to use for signature field. If not passed, a default size and position pretty much in the left bottom corner of the page will be assumed.</param>
        /// <param name="signatureReason">Ooptional persistent reason why the signing person is signing a document. If not passed, an elaborate default text will be used.</param>
        /// <param name="hashAlgorithm">Hash algorithm to use. Currently directly supported values: "SHA256", "SHA384", "SHA512"</param>
        /// <param name="cryptoStandard">Cryptographic standard to use. Currently supported values: "CADES" and "CMS" (default)</param>
        /// <returns>Byte array holding the signed document.</returns>
        public static byte[] SignPdfWithVisibleStamp(byte[] pdf, X509Certificate2 certificate,
            bool preservePdfAConformity,
            string signatureFieldName = null, int? stampPageNumber = null, RectangleF stampGeometry = default,
            string signatureReason = null, string hashAlgorithm = null, string cryptoStandard = null)
        {
            LOGGER.Info("Signing PDF with a visible signature stamp on " +
                        (stampPageNumber.HasValue ? $"page {stampPageNumber}" : "the last page") +
                        " using " +
                        (!string.IsNullOrEmpty(hashAlgorithm) ? hashAlgorithm : "default") +
                        " hash algorithm and " +
                        (!string.IsNullOrEmpty(cryptoStandard) ? cryptoStandard : "default") +
                        " crypto standard...");
            var parser = new X509CertificateParser();
            var chain = new[] {parser.ReadCertificate(certificate.RawData)};
            var externalSignature = new X509Certificate2Signature(certificate, hashAlgorithm ?? "SHA-256");

            using (var reader = new PdfReader(pdf))
            using (var signedPdfAsStream = new MemoryStream())
            {
                var signatureAppearance = PrepareVisibleSignatureAppearance(ref signatureFieldName, ref stampPageNumber, stampGeometry, signatureReason, reader, signedPdfAsStream, null, preservePdfAConformity, out var stamper);
                var crypto = !string.IsNullOrWhiteSpace(cryptoStandard)
                    ? (CryptoStandard) Enum.Parse(typeof(CryptoStandard), cryptoStandard)
                    : CryptoStandard.CADES;
                MakeSignature.SignDetached(signatureAppearance, externalSignature, chain, null, null, null, 0, crypto);
                stamper.SetFullCompression();
                return signedPdfAsStream.ToArray();
            }
        }

        /// <summary>
        /// Signs a PDF with a visible signature externally using a certificate's private key.
        /// </summary>
        /// <param name="pdf">Document to sign.</param>
        /// <param name="certificate">Certificate to use for signing (incl. any certificates in the certificate chain).</param>
        /// <param name="preservePdfAConformity">Whether to sign PDF so as to preserve an already existing PDF/A conformity (if existing).</param>
        /// <param name="useTpm">Whether external signing was done using a TPM.</param>
        /// <param name="signatureFieldName">Optional name of the form field to use when adding a signature to this document. If passed, must not end with a dot character.</param>
        /// <param name="stampPageNumber">Optional page number (1-indexed) on which to place the signature stamp. If not passed, the last page will be chosen.</param>
        /// <param name="stampGeometry">Optional geometry (vertically flipped, i.e. left/top is lower left corner of the page) to use for signature field. If not passed, a default size and position pretty much in the left bottom corner of the page will be assumed.</param>
        /// <param name="signatureReason">Ooptional persistent reason why the signing person is signing a document. If not passed, an elaborate default text will be used.</param>
        /// <returns>Byte array holding the signed document.</returns>
        public static byte[] SignPdfWithVisibleStampExternal(
            byte[] pdf, X509Certificate2 certificate, bool preservePdfAConformity, bool useTpm,
            string signatureFieldName = null, int? stampPageNumber = null, RectangleF stampGeometry = default,
            string signatureReason = null)
        {
            LOGGER.Info("Signing PDF with a visible signature stamp on " +
                (stampPageNumber.HasValue ? $"page {stampPageNumber}" : "the last page") +
                (useTpm ? " using external TPM signing" : "") +
                "...");

            PdfPKCS7 pkcs7;
            byte[] pdfHash;
            byte[] authenticatedAttributeBytes;
            byte[] signedBytes;
            List<X509Certificate> certificateChain = new List<X509Certificate> {DotNetUtilities.FromX509Certificate(certificate)};
            // 1) Do pre-signing
            using (var reader = new PdfReader(pdf))
            using (var signedPdfAsStream = new MemoryStream())
            {
                var signatureAppearance = PrepareVisibleSignatureAppearance(ref signatureFieldName,
                    ref stampPageNumber, stampGeometry, signatureReason, reader, signedPdfAsStream,
                    certificateChain[0], preservePdfAConformity, out var stamper);
                IExternalSignatureContainer container = new ExternalBlankSignatureContainer(
                        PdfName.ADOBE_PPKLITE, PdfName.ADBE_PKCS7_DETACHED);
                MakeSignature.SignExternalContainer(signatureAppearance, container, 8192);
                pdfHash = DigestAlgorithms.Digest(signatureAppearance.GetRangeStream(), "SHA256");
                pkcs7 = new PdfPKCS7(null, certificateChain, "SHA256", false);
                authenticatedAttributeBytes = pkcs7.getAuthenticatedAttributeBytes(pdfHash, null, null, CryptoStandard.CADES);
                stamper.Close();
                pdf = signedPdfAsStream.ToArray();
            }

            // 2) Sign externally
            if (useTpm)
            {
                using (var ecdsa = certificate.GetECDsaPrivateKey() as ECDsaCng)
                {
                    // R||S as CNG gives it, in the DER form that CMS carries
                    signedBytes = SealQualifiedSigner.GetSignatureAsSequence(ecdsa.SignData(authenticatedAttributeBytes, System.Security.Cryptography.HashAlgorithmName.SHA256));
                }
            }
            else
            {
                using (var rsa = certificate.GetRSAPrivateKey())
                {
                    signedBytes = rsa.SignData(authenticatedAttributeBytes,
                        System.Security.Cryptography.HashAlgorithmName.SHA256,
                        System.Security.Cryptography.RSASignaturePadding.Pkcs1);
                }
            }

            // 3) Embed signature
            return EmbedSignature(pdf, signatureFieldName, signedBytes, pkcs7, pdfHash, useTpm ? "ECDSA" : "RSA");
        }

        private static PdfSignatureAppearance PrepareVisibleSignatureAppearance(ref string signatureFieldName, ref int?
            stampPageNumber, RectangleF stampGeometry, string signatureReason, PdfReader reader,
            MemoryStream outStream, Org.BouncyCastle.X509.X509Certificate certificate, bool preservePdfAConformity, out PdfStamper stamper)
        {
            signatureFieldName = signatureFieldName?.Replace(".", "_") ?? "Signature";

            if (!stampPageNumber.HasValue)
            {
                stampPageNumber = reader.NumberOfPages;
            }

            // Determine geometry of visual signature stamp
            Rectangle rectangle;
            if (stampGeometry != default)
            {
                LOGGER.Debug(
                    $"  Placing signature stamp at x/y = {stampGeometry.X}/{stampGeometry.Y} with width = {stampGeometry.Width} points and height = {stampGeometry.Height} points as requested.");
                // PDF stamper can only handle 32 bit everywhere
                var pageSize = reader.GetPageSizeWithRotation((int) stampPageNumber);
                rectangle = new Rectangle(
                    (int) stampGeometry.Left,
                    (int) (pageSize.Height - stampGeometry.Top - stampGeometry.Height),
                    (int) (stampGeometry.Left + stampGeometry.Width),
                    (int) (pageSize.Height - stampGeometry.Top)
                );
            }
            else
            {
                LOGGER.Debug(
                    "  Using default size and location of signature stamp since no specific geometry was provided.");
                rectangle = new Rectangle(100f, 100f, 250f, 150f);
            }

            // Stamp seals signature...
            stamper = General.GetSignatureStamper(reader, outStream, preservePdfAConformity);
            // Description: https://itextpdf.com/en/resources/formulas/ac-10_20-digital-signature-cms-detached-embedded-vs-pades
            var signatureAppearance = stamper.SignatureAppearance;
            signatureAppearance.SetVisibleSignature(rectangle, (int) stampPageNumber, signatureFieldName);
            signatureAppearance.Reason = signatureReason ?? "Confirmation Signature";
            LOGGER.Debug("  Using \"" + signatureAppearance.Reason + "\" as signature appearance reason.");

            // Optionally add certificate
            if (certificate != null)
            {
                signatureAppearance.Certificate = certificate;
            }

            return signatureAppearance;
        }

        private static byte[] EmbedSignature(byte[] pdf, string signatureFieldName, byte[] signedBytes, PdfPKCS7 signature, byte[] hash, string encryptionAlgorithm)
        {
            // Embed external signature into PDF
            using (var reader = new PdfReader(pdf))
            using (var signedPdfAsStream = new MemoryStream())
            {
                signature.SetExternalDigest(signedBytes, null, encryptionAlgorithm);
                IExternalSignatureContainer container =
                    new MyExternalSignatureContainer(signature.GetEncodedPKCS7(hash, null, null, null,
                        CryptoStandard.CADES));
                MakeSignature.SignDeferred(reader, signatureFieldName, signedPdfAsStream, container);
                return signedPdfAsStream.ToArray();
            }
        }

        /// <summary>
        /// Signs a PDF invisibly using an external signature.
        /// </summary>
        /// <param name="pdf">Document to sign.</param>
        /// <param name="externalSignature">External signature functionality to use.</param>
        /// <param name="certificateChain">Certificate(s) to use for signing, i.e. the certificate itself as well as any certificates in its certificate chain, if any.</param>
        /// <param name="cryptoStandard">Cryptographic standard to use. Currently supported values: "CADES" and "CMS" (default)</param>
        /// <param name="addLtvData">Whether to add long-term validation data.</param>
        /// <param name="preservePdfAConformity">If <code>true</code>, preserve possible PDF/A conformity of the provided document.
        /// If <code>false</code>, make sure that signed document is <em>not</em> PDF/A conform.</param>
        /// <returns>Signed document in byte array.</returns>
        private static byte[] SignPdfInvisibly(byte[] pdf, IExternalSignature externalSignature, Org.BouncyCastle.X509.X509Certificate[] certificateChain,
            string cryptoStandard, bool addLtvData, bool preservePdfAConformity)
        {
            if (pdf == null) throw new ArgumentNullException(nameof(pdf));
            var crypto = !string.IsNullOrWhiteSpace(cryptoStandard)
                ? (CryptoStandard) Enum.Parse(typeof(CryptoStandard), cryptoStandard)
                : CryptoStandard.CADES;
            using (var signedPdfAsStream = new MemoryStream())
            using (var reader = new PdfReader(pdf))
            {
                var stamper = General.GetSignatureStamper(reader, signedPdfAsStream, preservePdfAConformity);
                MakeSignature.SignDetached(stamper.SignatureAppearance, externalSignature, certificateChain, null, null,
                    null, 0, crypto);
                stamper.Close();
                if (addLtvData)
                {
                    return AddLtvData(signedPdfAsStream, preservePdfAConformity);
                }

                LOGGER.Debug("  NOT adding LTV data to PDF since not requested.");
                return signedPdfAsStream.ToArray();
            }
        }

        private static byte[] AddLtvData(MemoryStream pdfStream, bool preservePdfAConformity)
        {
            LOGGER.Info("Adding LTV data to PDF as requested...");
            pdfStream.Flush();
            using (var signedPdfStream = new MemoryStream())
            {
                using (var reader = new PdfReader(pdfStream.ToArray()))
                using (var adjustedStamper = General.GetStamper(reader, signedPdfStream, preservePdfAConformity, true))
                {
                    var ltv = new AdobeLtvEnabling(adjustedStamper);
                    ltv.AddLtvData();
                }

                signedPdfStream.Flush();
                return signedPdfStream.ToArray();
            }
        }

        #endregion

        #region Using PKCS#11 external signature

        public static byte[] Pkcs11Signature(byte[] pdf, string pkcs11Library, string tokenSerial, string tokenLabel,
            string pin, string keyLabel, string keyId, string certsDir, string fieldName, Image image,
            int pageNumber, Rectangle iRect = null, Biometrics biometrics = null)
        {
            LOGGER.Info("  Applying PKCS#11 signature on document...");
            using (var reader = new PdfReader(pdf))
            using (var signedPdfAsStream = new MemoryStream())
            using (var stamper = General.GetSignatureStamper(reader, signedPdfAsStream, true))
            {
                // Fixing acro fields
                fieldName = fieldName.Replace(".", "_");

                // Save signature image and biometrics to meta-model of the document
                SaveSignatureIntoAcroField(fieldName, image,
                    pageNumber,
                    iRect,
                    biometrics,
                    reader, stamper);

                using (Net.Pkcs11Interop.PDF.Pkcs11RsaSignature pkcs11Signature =
                    new Net.Pkcs11Interop.PDF.Pkcs11RsaSignature(pkcs11Library, tokenSerial, tokenLabel, pin, keyLabel,
                        keyId, HashAlgorithm.SHA256))
                {
                    byte[] signingCertificate = pkcs11Signature.GetSigningCertificate();
                    List<byte[]> allCerts = pkcs11Signature.GetAllCertificates();

                    if (!string.IsNullOrEmpty(certsDir))
                    {
                        string[] filePaths = Directory.GetFiles(certsDir);
                        foreach (string filePath in filePaths)
                        {
                            allCerts.Add(File.ReadAllBytes(filePath));
                        }
                    }

                    ICollection<X509Certificate> x509Certificates = Net.Pkcs11Interop.PDF.CertUtils.BuildCertPath(signingCertificate, allCerts);

                    MakeSignature.SignDetached(stamper.SignatureAppearance, pkcs11Signature, x509Certificates, null, null, null, 0, CryptoStandard.CADES);
                }

                return signedPdfAsStream.ToArray();
            }
        }

        #endregion

        #region Helper methods

        public static void SaveSignatureIntoAcroField(SignatureField signatureField, Biometrics biometrics,
            PdfReader reader, PdfStamper stamper)
        {
            if (signatureField == null)
            {
                throw new ArgumentNullException(nameof(signatureField));
            }

            if (string.IsNullOrEmpty(signatureField.AcroFieldName))
            {
                signatureField.AcroFieldName = Guid.NewGuid().ToString();
                LOGGER.Debug(
                    $"No AcroField name already set for signature \"{signatureField.Label}\" on page {signatureField.PageNumber}. Using randomly generated name \"{signatureField.AcroFieldName}\".");
            }

            var signaturePosition = new Rectangle(signatureField.LowerLeftX, signatureField.LowerLeftY,
                signatureField.UpperRightX, signatureField.UpperRightY);
            signatureField.AcroFieldName = SaveSignatureIntoAcroField(signatureField.AcroFieldName,
                signatureField.BlobImage, signatureField.PageNumber, signaturePosition, biometrics, reader, stamper);
        }

        private static string SaveSignatureIntoAcroField(string fieldName, Image signatureImage, int pageNumber,
            Rectangle fieldRectangle, Biometrics biometrics, PdfReader reader, PdfStamper stamper)
        {
            if (string.IsNullOrEmpty(fieldName))
            {
                throw new ArgumentNullException(nameof(fieldName), "Argument for AcroField name is null or an empty string!");
            }

            var signatureAppearance = stamper.SignatureAppearance;
            if (signatureImage != null)
            {
                signatureAppearance.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.GRAPHIC;
                signatureAppearance.SignatureGraphic =
                    iTextSharp.text.Image.GetInstance(
                        stamper is PdfAStamper
                            ? ImageHelper.RemoveTransparency(signatureImage)
                            : signatureImage,
                        stamper is PdfAStamper ? ImageFormat.Bmp : ImageFormat.Png);
            }
            LOGGER.Info(
                $"        Creating new AcroField named \"{fieldName}\" for the signature on page {pageNumber} at position left/top = {fieldRectangle.Left}/{fieldRectangle.Top} with height/width = {fieldRectangle.Height}/{fieldRectangle.Width}.");
            
            var baseFieldName = fieldName;
            var counter = 1;
            while (reader.AcroFields.GetFieldItem(fieldName) != null)
            {
                var oldFieldName = fieldName;
                fieldName = $"{baseFieldName}_{++counter}";
                LOGGER.Info($"          Field name \"{oldFieldName}\" already exists in the document, trying new name \"{fieldName}\" instead.");
            }

            if (counter > 1)
            {
                LOGGER.Info($"        Actually used field name is now \"{fieldName}\".");
            }
            
            signatureAppearance.SetVisibleSignature(fieldRectangle, pageNumber, fieldName);
            if (biometrics != null)
            {
                LOGGER.Debug("        Storing the biometrics as SignatureEvent.");
                signatureAppearance.SignatureEvent = biometrics;
            }
            else
            {
                LOGGER.Debug("        No biometrics to store with the signature.");
            }

            return fieldName;
        }

        #endregion

        #region Document verification

        public static bool ValidateFileSignatures(byte[] file)
        {
            using var reader = new PdfReader(file);
            var fields = reader.AcroFields;
            var names = fields.GetSignatureNames();
            if (names.Count == 0)
            {
                return false;
            }

            foreach (var name in names)
            {
                // Only the newest signature has to cover the whole document: later signatures follow
                // the earlier ones, and validation data (DSS) added for LTV may follow the newest.
                if (name == names[names.Count - 1] && !fields.SignatureCoversWholeDocument(name) && reader.Catalog.Get(new PdfName("DSS")) == null)
                {
                    return false;
                }

                var pkcs7 = fields.VerifySignature(name);
                if (!pkcs7.Verify())
                {
                    return false;
                }
            }

            return true;
        }

        public static bool VerifySignatures(byte[] pdf)
        {
            LOGGER.Debug("Verifying PDF signatures...");
            if (!ValidateFileSignatures(pdf))
            {
                LOGGER.Debug("Pre-validation failed!");
                return false;
            }

            var retVal = true;
            using (var reader = new PdfReader(pdf))
            {
                var fields = reader.AcroFields;
                foreach (var name in fields.GetSignatureNames())
                {
                    LOGGER.Debug("  Processing signature \"" + name + "\"...");
                    bool valid;
                    try
                    {
                        valid = VerifySignature(fields, name).Verify();
                    }
                    catch (GeneralSecurityException)
                    {
                        // The signing certificate has been revoked.
                        valid = false;
                    }
                    LOGGER.Debug("    Signature \"" + name + "\" is " + (valid ? "" : "in") + "valid.");
                    retVal &= valid;
                }
            }

            LOGGER.Debug("Finished verifying signatures.");

            return retVal;
        }

        public static PdfPKCS7 VerifySignature(AcroFields fields, string name)
        {
            var pkcs7 = fields.VerifySignature(name);
            var chain = pkcs7.SignCertificateChain;
            var signCert = chain[0];
            var issuer = chain.Length > 1 ? chain[1] : null;
            LOGGER.Debug("    Checking validity of the signature at the time of signing...");
            CheckRevocation(pkcs7, signCert, issuer, pkcs7.SignDate);
            LOGGER.Debug("    Done. Checking validity of the signature at the current time...");
            CheckRevocation(pkcs7, signCert, issuer, DateTime.Now);
            LOGGER.Debug("    Done.");
            return pkcs7;
        }

        public static void CheckRevocation(PdfPKCS7 pkcs7, Org.BouncyCastle.X509.X509Certificate signCert, Org.BouncyCastle.X509.X509Certificate issuerCert, DateTime date)
        {
            var ocsps = new List<BasicOcspResp>();
            if (pkcs7.Ocsp != null)
            {
                ocsps.Add(pkcs7.Ocsp);
            }

            OcspVerifier ocspVerifier = new OcspVerifier(null, ocsps);
            var result = ocspVerifier.Verify(signCert, issuerCert, date);
            if (result.Count == 0)
            {
                var crls = new List<X509Crl>();
                if (pkcs7.CRLs != null)
                {
                    foreach (X509Crl crl in pkcs7.CRLs)
                    {
                        crls.Add(crl);
                    }
                }

                CrlVerifier crlVerifier = new CrlVerifier(null, crls);
                if (crls.Count > 0)
                {
                    result.AddRange(crlVerifier.Verify(signCert, issuerCert, date.ToUniversalTime()));
                }
            }

            if (result.Count == 0)
            {
                LOGGER.Debug("    The signing certificate couldn't be verified!");
            }
            else
            {
                foreach (VerificationOK v in result)
                {
                    LOGGER.Debug(v);
                }
            }

            if (result.Count == 0 && pkcs7.CRLs != null && pkcs7.CRLs.Count > 0)
            {
                var revoked = false;
                foreach (X509Crl crl in pkcs7.CRLs)
                {
                    revoked = crl.IsRevoked(pkcs7.SigningCertificate);
                    if (revoked)
                    {
                        break;
                    }
                }

                LOGGER.Debug("    Certificate revoked? " + (revoked ? "Yes!" : "No."));
                if (revoked)
                {
                    throw new GeneralSecurityException("The signing certificate has been revoked!");
                }
            }
        }

        #endregion
    }
}
