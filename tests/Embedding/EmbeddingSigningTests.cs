/*
 * Checks that signing embedded signatures produces PDF signatures, each built from one captured
 * Signature, in three ways. With the internal configuration, each signature's dictionary holds the
 * device, the placeholder position, an RSA-encrypted session key and Rijndael-encrypted biometrics
 * that carry the captured strokes. The two remote seal configurations each sign through their own
 * service. FillPdfForm signs after it fills the plain fields. The failure paths are a blank image,
 * a TAN signature without an image, a null or an unsupported configuration, and a signature
 * without strokes, which is skipped rather than refused. Every case but the FillPdfForm one signs
 * a one-page text PDF through Sign, and the test PKI's signer certificate both signs and encrypts
 * the biometrics, so EncryptionKey can decrypt them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Torbenix.RenmeVia.Utils.Pdf;
using Torbenix.RenmeVia.Utils.Pdf.Models.Embedding;
using Torbenix.RenmeVia.Utils.Pdf.Models.Embedding.DataFields;
using Torbenix.RenmeVia.Utils.Pdf.Models.Embedding.FormFields;
using Torbenix.RenmeVia.Utils.Pdf.Models.Signing;
using Torbenix.RenmeVia.Utils.Security;
using Torbenix.Tests.DigitalSigning;
using Torbenix.Tests.Pdf;
using Torbenix.Tests.Remote;
using Xunit;

namespace Torbenix.Tests.Embed
{
    /// <summary>AddFieldsData signing each captured signature, with the biometrics encrypted for the configuration's certificate.</summary>
    public class EmbeddingSigningTests
    {
        /// <summary>
        /// The test PKI's PKCS#12 bytes; they are opened with TestPki.Password to give the signing
        /// certificate.
        /// </summary>
        private static readonly byte[] SigningPfx = TestPki.Pfx;
        /// <summary>
        /// The DER bytes of the signer certificate; the configurations wrap them as their
        /// EncryptionCertificate, so the session key is encrypted for this certificate.
        /// </summary>
        private static readonly byte[] EncryptionCertificate = TestPki.Signer.GetEncoded();
        /// <summary>
        /// The private key matching EncryptionCertificate, used to decrypt the session key.
        /// </summary>
        private static readonly AsymmetricKeyParameter EncryptionKey = TestPki.SignerKey;

        /// <summary>
        /// Builds a new configuration on each call, so no test shares certificate objects with
        /// another.
        /// </summary>
        private static InternalSignatureServiceConfiguration Configuration() => new InternalSignatureServiceConfiguration
        {
            SigningCertificate = Embedding.CreateCertificateObject(SigningPfx, TestPki.Password),
            EncryptionCertificate = new X509Certificate2(EncryptionCertificate)
        };

        /// <summary>
        /// Wraps the one signature in a FieldsData and embeds it into a one-page "Vertrag" PDF with
        /// EmbeddingOptions.Default, which signs, unlike the DoNotSignDocument options of the
        /// unsigned tests.
        /// </summary>
        private static byte[] Sign(Signature signature, SignatureServiceConfiguration configuration) =>
            Embedding.AddFieldsData(Pdfs.Text("Vertrag"), new FieldsData { Signatures = { signature } }, EmbeddingOptions.Default, configuration);

        /// <summary>
        /// A configuration type that AddFieldsData has no branch for, used to reach the
        /// "Unsupported" error.
        /// </summary>
        private class OtherConfiguration : SignatureServiceConfiguration
        {
            public OtherConfiguration() : base("Other")
            {
            }
        }

        [Fact]
        public void EachSignatureIsSignedWithItsBiometricsEncryptedForTheEncryptionCertificate()
        {
            byte[] signed = Sign(EmbeddingData.Signature(), Configuration());

            using (var reader = new PdfReader(signed))
            {
                // The name is Label (Identifier, Guid) of EmbeddingData.Signature, the same form
                // GenerateUniqueAcroFieldName gives.
                string name = Assert.Single(reader.AcroFields.GetSignatureNames());
                Assert.Equal("Kunde (customer, 6f9619ff-8b86-d011-b42d-00c04fc964ff)", name);
                PdfDictionary signature = reader.AcroFields.GetSignatureDictionary(name);
                Assert.Equal("Wacom STU-530", signature.GetAsString(new PdfName("SignatureDevice")).ToString());
                // The placeholder position is written as x;y, here EmbeddingData.SignaturePosition
                // (100, 700).
                Assert.Equal("100;700", signature.GetAsString(new PdfName("PlaceholderPosition")).ToString());

                // The base64 session key holds RSA ciphertext; Init(false, ...) with the private
                // key sets up PKCS#1 decryption, and the UTF-8 text it yields is the key for
                // DecryptRijndael.
                byte[] encryptedKey = Convert.FromBase64String(signature.GetAsString(new PdfName("SessionKey")).ToString());
                var rsa = new Pkcs1Encoding(new RsaEngine());
                rsa.Init(false, EncryptionKey);
                string sessionKey = Encoding.UTF8.GetString(rsa.ProcessBlock(encryptedKey, 0, encryptedKey.Length));
                // The decrypted biometrics are two base64 parts joined by ';'.
                string[] plain = Cryptography.DecryptRijndael(signature.GetAsString(new PdfName("Biometrics")).ToString(), sessionKey, null).Split(';');

                // The first part must decode to exactly 32 bytes; the second holds the ink.
                Assert.Equal(32, Convert.FromBase64String(plain[0]).Length);
                AssertInkHoldsTheStrokes(Convert.FromBase64String(plain[1]));
            }
        }

        // The Microsoft.Ink stand-in's "TINK" layout (stubs/Microsoft.Ink/Ink.cs): per stroke its points and, per point,
        // the time and the pressure as extended properties.
        private static void AssertInkHoldsTheStrokes(byte[] ink)
        {
            // Reads the ink in order and fails on the first value out of place, so any change to
            // the layout's order breaks these asserts.
            using (var r = new BinaryReader(new MemoryStream(ink)))
            {
                Assert.Equal("TINK", Encoding.ASCII.GetString(r.ReadBytes(4)));
                // After the magic, an int that must be 1, then the stroke count 2, for the two
                // strokes of EmbeddingData.Signature.
                Assert.Equal(1, r.ReadInt32());
                Assert.Equal(2, r.ReadInt32());
                // Per stroke, the extended properties alternate time and pressure per point, taken
                // from TValues and ZValues: stroke one is (0, 0.5), (10, 0.75), (20, 1).
                var expected = new[] { new double[] { 0, 0.5, 10, 0.75, 20, 1 }, new double[] { 30, 0.25, 40, 0.5 } };
                var points = new List<int[]>();
                foreach (double[] properties in expected)
                {
                    // Skips ten bytes of stroke header that this test does not check.
                    r.ReadBytes(4 + 4 + 1 + 1);
                    int count = r.ReadInt32();
                    // count points, each stored as an x int and a y int, so count * 2 ints; the
                    // asserts below compare only their order, not their scaled values.
                    points.Add(Enumerable.Range(0, count * 2).Select(_ => r.ReadInt32()).ToArray());
                    Assert.Equal(properties.Length, r.ReadInt32());
                    // Each property value comes after 16 bytes, which are skipped, and is read as
                    // a double.
                    Assert.Equal(properties, Enumerable.Range(0, properties.Length).Select(_ => { r.ReadBytes(16); return r.ReadDouble(); }));
                }

                // first stroke down and up again, second one level (x, y pairs)
                Assert.True(points[0][0] < points[0][2] && points[0][2] < points[0][4] && points[0][3] > points[0][1] && points[0][1] == points[0][5]);
                // The second stroke's y values are 80 and 80, so both points must land on the same
                // y.
                Assert.Equal(points[1][1], points[1][3]);
            }
        }

        /// <summary>
        /// Runs against the signing services that SigningServices provides; the using block
        /// disposes them after both configurations have signed.
        /// </summary>
        [Fact]
        public void TheRemoteSealConfigurationsSignThroughTheirServices()
        {
            using (var services = new SigningServices("seal", "ais"))
            {
                // The "seal" entry gives the endpoint, the authentication PFX and its password,
                // and the seal certificate file.
                var seal = services.Where["seal"];
                var sealConfiguration = new Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.ATrust.SealQualified.Configuration
                {
                    ServiceEndpoint = (string)seal["url"],
                    AuthenticationCertificateBinary = File.ReadAllBytes((string)seal["pfx"]),
                    AuthenticationCertificatePassword = (string)seal["password"],
                    SealCertificateBinary = File.ReadAllBytes((string)seal["sealCertificate"]),
                    EncryptionCertificate = new X509Certificate2(EncryptionCertificate)
                };
                // The Swisscom AIS static-identity configuration comes from the shared helper;
                // only its EncryptionCertificate is set here.
                var aisConfiguration = RemoteSealAndAisTests.Ais<Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.SwisscomAis.Static.Configuration>(services, "staticIdentity");
                aisConfiguration.EncryptionCertificate = new X509Certificate2(EncryptionCertificate);

                // Pairs each configuration with text that the signer's subject DN must contain.
                foreach (var (configuration, signer) in new (SignatureServiceConfiguration, string)[] { (sealConfiguration, "Local Qualified Seal"), (aisConfiguration, "TorbenixTest Static Seal") })
                {
                    byte[] sealedPdf = Sign(EmbeddingData.Signature(), configuration);
                    Assert.Contains(signer, SigningServices.AssertSigned(sealedPdf).SubjectDN.ToString());

                    using (var reader = new PdfReader(sealedPdf))
                    {
                        string name = Assert.Single(reader.AcroFields.GetSignatureNames());
                        // With remote seals as well, the biometrics are still written into the
                        // signature dictionary.
                        Assert.NotNull(reader.AcroFields.GetSignatureDictionary(name).GetAsString(new PdfName("Biometrics")));
                    }
                }
            }
        }

        /// <summary>
        /// FillPdfForm takes the encryption certificate and the PFX as raw bytes, not as a
        /// configuration object.
        /// </summary>
        [Fact]
        public void FillPdfFormSignsItsSignatureFieldsAfterThePlainFields()
        {
            var formData = new List<FormData>
            {
                new PlainField("name", "Anna Huber"),
                new SignatureField("Kunde", 1, EmbeddingData.A4, new RectangleF(100, 600, 200, 80), null)
            };

            // Without flattening, the plain field keeps its value and exactly one signature is
            // added for the SignatureField.
            byte[] signed = Embedding.FillPdfForm(Pdfs.Form(), EncryptionCertificate, SigningPfx, TestPki.Password, formData, false);
            using (var reader = new PdfReader(signed))
            {
                Assert.Equal("Anna Huber", reader.AcroFields.GetField("name"));
                Assert.Single(reader.AcroFields.GetSignatureNames());
            }

            // With flattening, no AcroFields remain, but the name is still in the page text.
            byte[] flattened = Embedding.FillPdfForm(Pdfs.Form(), EncryptionCertificate, SigningPfx, TestPki.Password, formData, true);
            Assert.Empty(General.GetAcroFields(flattened));
            Assert.Contains("Anna Huber", General.ExtractTextFromPdf(flattened));
        }

        /// <summary>
        /// Each refusal is an exception whose message the test matches; only the missing strokes
        /// case passes quietly.
        /// </summary>
        [Fact]
        public void SignaturesThatCannotBeSignedAreRefusedOrSkipped()
        {
            // SignatureImage(true) is all white, so it has no colour changes and fails the image
            // check.
            Exception e = Assert.ThrowsAny<Exception>(() => Sign(EmbeddingData.Signature(EmbeddingData.SignatureImage(true)), Configuration()));
            Assert.StartsWith("Signature image validation failed", e.Message);

            Signature tan = EmbeddingData.Signature();
            tan.SignatureDevice = "TAN";
            tan.Image = null;
            // A TAN signature has no strokes to draw from, so an image is required.
            Assert.Contains("requires a signature image", Assert.ThrowsAny<Exception>(() => Sign(tan, Configuration())).Message);

            // A null configuration is refused by its exact message when a signature must be
            // signed.
            Assert.Equal("No signature service configuration provided!", Assert.ThrowsAny<Exception>(() => Sign(EmbeddingData.Signature(), null)).Message);
            // It is refused even though it carries an encryption certificate: its type is what
            // counts.
            Assert.StartsWith("Unsupported signature service configuration", Assert.ThrowsAny<Exception>(() => Sign(EmbeddingData.Signature(), new OtherConfiguration { EncryptionCertificate = new X509Certificate2(EncryptionCertificate) })).Message);

            // no strokes from a pen device: an optional signature left empty, nothing is signed
            Signature empty = EmbeddingData.Signature();
            // With Strokes null, Sign returns a readable PDF with no signature rather than
            // throwing.
            empty.Strokes = null;
            using (var reader = new PdfReader(Sign(empty, Configuration())))
            {
                Assert.Empty(reader.AcroFields.GetSignatureNames());
            }
        }
    }
}
