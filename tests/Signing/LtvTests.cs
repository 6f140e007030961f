/*
 * These tests start the "ocsp" stub services, sign a document whose revocation data is either
 * added by the library or carried inside a hand-built CMS, and then check what ends up in the
 * file. DssStreams reads the raw bytes of DSS streams out of the signed file with regular
 * expressions, so the test can parse them with BouncyCastle. CmsWithCrl is handed to iTextSharp's
 * external-container signing. iTextSharp calls ModifySigningDictionary first and then Sign with
 * the byte-range data, and places the returned CMS in the signature.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using Torbenix.Tests.Pdf;
using Xunit;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;
using AttributeTable = Org.BouncyCastle.Asn1.Cms.AttributeTable;
using Rectangle = iTextSharp.text.Rectangle;
using Services = Torbenix.Tests.Remote.SigningServices;

namespace Torbenix.Tests.DigitalSigning
{
    using Torbenix.RenmeVia.Utils.Pdf;

    /// <summary>Revocation data: fetched from the responder of stubs/SigningServices (ocsp), kept in the document and checked.</summary>
    public class LtvTests
    {
        /// <summary>
        /// Latin-1 maps each byte to exactly one char, so a regex match index in the text is also a
        /// byte offset in the PDF. The slicing in DssStreams relies on this.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

        /// <summary>The streams that the DSS array under the key refers to (as AdobeLtvEnabling writes them, unfiltered).</summary>
        private static List<byte[]> DssStreams(byte[] pdf, string key)
        {
            var text = Latin1.GetString(pdf);
            var dss = Regex.Match(text, @"/DSS (\d+) 0 R").Groups[1].Value;
            // The leading "\n" anchors the object header at the start of a line, so DSS object 12
            // does not match "112 0 obj". The lazy ".*?" stops at the first "/key[" after that
            // header. The capture is the array body, for example "15 0 R 16 0 R".
            var refs = Regex.Match(text, @"\n" + dss + @" 0 obj\s*<<.*?/" + key + @"\[([^\]]*)\]").Groups[1].Value;
            return Regex.Matches(refs, @"(\d+) 0 R").Cast<Match>().Select(r =>
            {
                // This pattern only matches a stream whose dictionary holds nothing but /Length,
                // that is, an unfiltered stream. The match ends right after the end-of-line that
                // follows "stream".
                var stream = Regex.Match(text, @"\n" + r.Groups[1].Value + @" 0 obj\s*<</Length (\d+)>>stream\r?\n");
                // Index + Length is the byte offset of the first data byte, and exactly /Length
                // bytes are taken from there.
                return pdf.Skip(stream.Index + stream.Length).Take(int.Parse(stream.Groups[1].Value)).ToArray();
            }).ToList();
        }

        [Fact]
        public void SignPdfInvisibly_WithLtvData_AddsTheChainsOcspResponseAndCrlFromTheResponder()
        {
            using (var services = new Services("ocsp"))
            {
                var good = services.Where["ocsp"]["good"];
                var ca = new X509CertificateParser().ReadCertificate(File.ReadAllBytes((string)services.Where["ca"]));

                // With addLtvData set, the library fetches the OCSP response, the CRL and the
                // chain itself and writes them into a DSS after signing.
                var signed = Signing.SignPdfInvisibly(Pdfs.Text("Contract"), File.ReadAllBytes((string)good["pfx"]), (string)good["password"], false, addLtvData: true);

                // Single throws unless exactly one OCSP response was stored.
                var ocsp = (BasicOcspResp)new OcspResp(DssStreams(signed, "OCSPs").Single()).GetResponseObject();
                Assert.True(ocsp.Verify(ca.GetPublicKey()));
                Assert.Equal(CertificateStatus.Good, ocsp.Responses.Single().GetCertStatus());
                var crl = new X509CrlParser().ReadCrl(DssStreams(signed, "CRLs").Single());
                // X509Crl.Verify returns nothing and throws on a bad signature, so the call alone
                // is the check.
                crl.Verify(ca.GetPublicKey());
                // The Certs array must hold just one certificate, byte for byte the CA.
                Assert.Equal(ca.GetEncoded(), DssStreams(signed, "Certs").Single());
                using (var reader = new PdfReader(signed))
                    Assert.True(reader.AcroFields.VerifySignature(reader.AcroFields.GetSignatureNames().Single()).Verify());
                // the validation data added after the signature does not make it invalid
                Assert.True(Signing.VerifySignatures(signed));
            }
        }

        /// <summary>Signs with a CMS that carries the CRL in Adobe's revocationInfoArchival signed attribute.</summary>
        private class CmsWithCrl : IExternalSignatureContainer
        {
            /// <summary>
            /// The signer and the certificates are configured once in the constructor. Each Sign
            /// call reuses this generator.
            /// </summary>
            private readonly CmsSignedDataGenerator generator = new CmsSignedDataGenerator();

            public CmsWithCrl(Pkcs12Store store, X509Certificate ca, X509Crl crl)
            {
                // The first alias that holds a private key is used.
                var alias = store.Aliases.Cast<string>().First(store.IsKeyEntry);
                // The explicit [0] tag wraps a sequence of CRLs, here the one downloaded CRL.
                var archival = new DerSequence(new DerTaggedObject(true, 0, new DerSequence(crl.CertificateList)));
                // The attribute is passed as a signed attribute, so the signature also covers the
                // CRL.
                var attributes = new AttributeTable(new Asn1EncodableVector(new Attribute(new DerObjectIdentifier("1.2.840.113583.1.1.8"), new DerSet(archival))));
                generator.AddSigner(store.GetKey(alias).Key, store.GetCertificate(alias).Certificate, CmsSignedGenerator.DigestSha256, attributes, null);
                // Both the signer and the CA certificate go into the CMS so that a verifier can
                // build the chain from the signature alone.
                generator.AddCertificates(X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(new[] { store.GetCertificate(alias).Certificate, ca })));
            }

            public byte[] Sign(Stream data)
            {
                var content = new MemoryStream();
                var buffer = new byte[8192];
                // Reading stops at the first count that is not positive.
                for (int n; (n = data.Read(buffer, 0, buffer.Length)) > 0;) // the range stream ends with -1
                    content.Write(buffer, 0, n);
                // Passing false leaves the content out of the CMS, which gives the detached form
                // announced in ModifySigningDictionary.
                return generator.Generate(new CmsProcessableByteArray(content.ToArray()), false).GetEncoded();
            }

            public void ModifySigningDictionary(PdfDictionary signDic)
            {
                signDic.Put(new PdfName("Filter"), PdfName.ADOBE_PPKLITE);
                signDic.Put(new PdfName("SubFilter"), PdfName.ADBE_PKCS7_DETACHED);
            }
        }

        [Fact]
        public void VerifySignatures_FailsTheRevokedCertificateFromTheEmbeddedCrl()
        {
            using (var services = new Services("ocsp"))
            {
                var revoked = services.Where["ocsp"]["revoked"];
                var store = new Pkcs12Store(new MemoryStream(File.ReadAllBytes((string)revoked["pfx"])), ((string)revoked["password"]).ToCharArray());
                var ca = new X509CertificateParser().ReadCertificate(File.ReadAllBytes((string)services.Where["ca"]));
                X509Crl crl;
                // The CRL comes from the responder's "/crl" path. The test expects it to show the
                // "revoked" certificate as revoked.
                using (var client = new WebClient())
                    crl = new X509CrlParser().ReadCrl(client.DownloadData((string)services.Where["ocsp"]["url"] + "/crl"));
                byte[] signed;
                using (var reader = new PdfReader(Pdfs.Text("Contract")))
                using (var os = new MemoryStream())
                {
                    // '\0' keeps the PDF version. With true, the signature is appended as an
                    // incremental update.
                    var stamper = PdfStamper.CreateSignature(reader, os, '\0', null, true);
                    stamper.SignatureAppearance.SetVisibleSignature(new Rectangle(10, 10, 60, 40), 1, "Revoked");
                    stamper.SignatureAppearance.Certificate = store.GetCertificate(store.Aliases.Cast<string>().First(store.IsKeyEntry)).Certificate;
                    // 16384 bytes are reserved for /Contents, and the CMS with its embedded CRL
                    // must fit into them.
                    MakeSignature.SignExternalContainer(stamper.SignatureAppearance, new CmsWithCrl(store, ca, crl), 16384);
                    signed = os.ToArray();
                }

                // CaptureLog records what Signing logs while the verification runs. The revocation
                // is then found from that log rather than from the return value alone.
                var log = Torbenix.Tests.Remote.RemoteSigningTests.CaptureLog(typeof(Signing), () => Assert.False(Signing.VerifySignatures(signed)));
                Assert.Contains(log, line => line.Contains("Certificate revoked? Yes!"));
            }
        }
    }
}
