/*
 * Runs the remote signing workflows against the test services that SigningServices provides for
 * the names passed to it. Their endpoints, certificate files and passwords are read from its Where
 * entries. A seal service signs with and without a visible field, a static identity signs one
 * document and a batch, and an on-demand identity goes through start, polling, embedding and
 * cancellation. Each result is checked by verifying its signatures and reading the single signer
 * certificate's common name.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.X509;
using RestSharp;
using Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.SwisscomAis;
using Torbenix.RenmeVia.Utils.Pdf.Models.Embedding.FormFields;
using Torbenix.Tests.Pdf;
using Xunit;
using OnDemand = Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.SwisscomAis.OnDemand;
using SealQualified = Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.ATrust.SealQualified;
using Static = Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.SwisscomAis.Static;

namespace Torbenix.Tests.Remote
{
    using Torbenix.RenmeVia.Utils.Pdf;

    public class RemoteSealAndAisTests
    {
        /// <summary>
        /// A visible field named "Seal" on page 1 of an A4 page, 150 by 50 points at (100, 600),
        /// with a 60x20 blue PNG as its image.
        /// </summary>
        private static SignatureField Field() => new SignatureField("Seal", 1, new SizeF(595, 842), new RectangleF(100, 600, 150, 50), null)
            { AcroFieldName = "Seal", BlobImage = Image.FromStream(new MemoryStream(Pdfs.Png(60, 20, Color.Blue))) };

        private static void AssertSignedBy(byte[] pdf, string commonName)
        {
            // All signatures must verify, and there must be exactly one certificate, with the
            // expected common name.
            Assert.True(Signing.VerifySignatures(pdf));
            Assert.Equal(commonName, Assert.Single(General.GetCertificateDetails(pdf)).SubjectDN.Cn);
        }

        /// <summary>
        /// Builds either configuration type from the "ais" entries; the caller picks the entry that
        /// supplies the claimed identity, so one helper serves both the static and the on-demand
        /// identity.
        /// </summary>
        internal static T Ais<T>(SigningServices services, string identity) where T : ConfigurationBase, new()
        {
            var ais = services.Where["ais"];
            return new T
            {
                ServiceBaseUrl = (string)ais["url"], ClaimedIdentityName = (string)ais[identity],
                ClientCertificate = new X509Certificate2(File.ReadAllBytes((string)ais["pfx"]), (string)ais["password"]),
                TrustedServerCertificate = new X509Certificate2(File.ReadAllBytes((string)services.Where["ca"]))
            };
        }

        [Fact]
        public void ATrustSealSignsVisiblyAndInvisibly()
        {
            using (var services = new SigningServices("seal"))
            {
                var seal = services.Where["seal"];
                var configuration = new SealQualified.Configuration
                {
                    ServiceEndpoint = (string)seal["url"], AuthenticationCertificateBinary = File.ReadAllBytes((string)seal["pfx"]),
                    AuthenticationCertificatePassword = (string)seal["password"], SealCertificateBinary = File.ReadAllBytes((string)seal["sealCertificate"])
                };
                // The expected signer is the first CN of the seal certificate itself, so the check
                // follows whatever certificate the service is configured with.
                var sealName = new X509CertificateParser().ReadCertificate(configuration.SealCertificateBinary).SubjectDN.GetValueList(Org.BouncyCastle.Asn1.X509.X509Name.CN)[0];

                // With the field, the seal is placed visibly; with null, the same call signs
                // without a field.
                AssertSignedBy(Signing.PlaceSignatureUsingATrustSealQualified(Pdfs.Text("Contract"), Field(), null, configuration, false), (string)sealName);
                AssertSignedBy(Signing.PlaceSignatureUsingATrustSealQualified(Pdfs.Text("Contract"), null, null, configuration, false), (string)sealName);
            }
        }

        [Fact]
        public void SwisscomStaticSignsOneDocumentAndABatch()
        {
            using (var services = new SigningServices("ais"))
            {
                var configuration = Ais<Static.Configuration>(services, "staticIdentity");

                AssertSignedBy(Signing.PlaceSignatureUsingSwisscomAisStatic(Pdfs.Text("Contract"), Field(), null, configuration, false), "TorbenixTest Static Seal");
                // There is one flag per document, so the array length matches the three inputs,
                // and one signed PDF comes back per input.
                var batch = Static.Workflow.BatchSignDocuments(new[] { Pdfs.Text("One"), Pdfs.Text("Two"), Pdfs.Text("Three") }, configuration, null, new[] { false, false, false });
                Assert.Equal(3, batch.Count);
                Assert.All(batch, pdf => AssertSignedBy(pdf, "TorbenixTest Static Seal"));
            }
        }

        [Fact]
        public void SwisscomOnDemandIsPendingThenSignedOrCancelled()
        {
            using (var services = new SigningServices("ais"))
            {
                var configuration = Ais<OnDemand.Configuration>(services, "onDemandIdentity");
                configuration.CertificateRequest = new Static.CertificateRequest { DistinguishedName = "cn=Erika Muster, c=AT" };
                configuration.SigneeName = "Erika Muster";

                var pdf = Pdfs.Text("Contract");
                // Both pdf and id are passed by ref, and the embed step later uses the pdf as it
                // stands after this call, together with the returned field name.
                var id = OnDemand.Workflow.StartSignature(ref pdf, configuration, Field(), false, out var fieldName);
                // The test expects the first poll to be pending, with a null result and no
                // cancellation, and the second poll to return exactly one signature.
                Assert.Null(OnDemand.Workflow.CheckSignaturesAvailability(configuration, ref id, false, out var cancelled));
                Assert.False(cancelled);
                var signature = Assert.Single(OnDemand.Workflow.CheckSignaturesAvailability(configuration, ref id, false, out cancelled));
                AssertSignedBy(OnDemand.Workflow.EmbedReceivedSignature(signature, pdf, fieldName), "Erika Muster");

                var pdfs = new List<byte[]> { Pdfs.Text("One"), Pdfs.Text("Two") };
                // The batch start works the same way for a list; PDFs, signatures and field names
                // line up by index when embedding.
                id = OnDemand.Workflow.StartBatchSignature(ref pdfs, configuration, new[] { false, false }, out var fieldNames);
                Assert.Null(OnDemand.Workflow.CheckSignaturesAvailability(configuration, ref id, true, out cancelled));
                var signatures = OnDemand.Workflow.CheckSignaturesAvailability(configuration, ref id, true, out cancelled);
                Assert.Equal(2, signatures.Count);
                for (int i = 0; i < 2; i++)
                    AssertSignedBy(OnDemand.Workflow.EmbedReceivedSignature(signatures[i], pdfs[i], fieldNames[i]), "Erika Muster");

                id = OnDemand.Workflow.StartBatchSignature(ref pdfs, configuration, new[] { false, false }, out fieldNames);
                // Declines the pending batch directly at the service's cancel endpoint, formatted
                // with the request id and reached with the same client certificate; the next poll
                // must then give null and report cancellation.
                var decline = WorkflowHelper.InstantiateClientAndBuildRequestBase(string.Format((string)services.Where["ais"]["cancel"], id), configuration.ClientCertificate, out var client, configuration);
                Assert.True(client.Execute(decline).IsSuccessful);
                Assert.Null(OnDemand.Workflow.CheckSignaturesAvailability(configuration, ref id, true, out cancelled));
                Assert.True(cancelled);
            }
        }
    }
}
