/*
 * These tests exercise the library's Signing and General calls on documents built by Pdfs, signed
 * with the CA and signer from TestPki. Small helpers each open their own PdfReader to read back
 * the signature names, the single CMS signer info, or the SubFilter. Most tests check a result
 * both with the library's own validation and with iTextSharp's verification. Tampered, partly
 * signed and unsigned documents are expected to fail, and keyless certificates or wrong passwords
 * are expected to throw.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Cms;
using Torbenix.RenmeVia.Utils.Pdf.Models.Embedding.FormFields;
using Torbenix.Tests.Pdf;
using Xunit;

namespace Torbenix.Tests.DigitalSigning
{
    // Inside the namespace, so that Signing names the library's class before any test namespace of that name
    using Torbenix.RenmeVia.Utils.Pdf;

    public class SigningTests
    {
        private static string[] SignatureNames(byte[] pdf)
        {
            using (var reader = new PdfReader(pdf))
            {
                // The names come back in the order AcroFields reports them, and the ordered
                // comparisons below depend on that.
                return reader.AcroFields.GetSignatureNames().ToArray();
            }
        }

        private static SignerInformation Signer(byte[] pdf, string name)
        {
            using (var reader = new PdfReader(pdf))
            {
                // GetOriginalBytes yields the decoded bytes of /Contents, which are parsed as CMS.
                var contents = reader.AcroFields.GetSignatureDictionary(name).GetAsString(PdfName.CONTENTS).GetOriginalBytes();
                // Single throws unless the CMS carries exactly one signer.
                return new CmsSignedData(contents).GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
            }
        }

        private static string SubFilter(byte[] pdf, string name)
        {
            using (var reader = new PdfReader(pdf))
            {
                return reader.AcroFields.GetSignatureDictionary(name).Get(new PdfName("SubFilter")).ToString();
            }
        }

        private static SignatureField Field(string name)
        {
            // The rectangle's Y is measured from the top of the 842-high page. A field at Y 600
            // therefore ends up with a PDF top edge of 842 − 600 = 242, as asserted below.
            var field = new SignatureField("Customer", 1, new SizeF(595, 842), new RectangleF(100, 600, 150, 50), null)
            {
                AcroFieldName = name,
                BlobImage = Image.FromStream(new MemoryStream(Pdfs.Png(60, 20, Color.Blue)))
            };
            return field;
        }

        [Fact]
        public void PlaceSignature_signs_a_new_visible_field_and_a_second_one_under_another_name()
        {
            var once = Signing.PlaceSignature(Pdfs.Text("Contract"), TestPki.SignerWithKey(), Field("Customer"), null, false, false);
            // The second placement asks for "Customer" again, and the assertion below expects it
            // to land as "Customer_2".
            var twice = Signing.PlaceSignature(once, TestPki.SignerWithKey(), Field("Customer"), null, false, false);

            Assert.Equal(new[] { "Customer", "Customer_2" }, SignatureNames(twice));
            Assert.Equal(2, General.ExtractAllSignatureImages(twice).Count);
            // Signing a second time must not invalidate the first revision.
            Assert.True(Signing.VerifySignatures(once));
            Assert.True(Signing.VerifySignatures(twice));
            using (var reader = new PdfReader(twice))
            {
                // Each signature field is verified on its own, so a break in either one fails
                // here.
                Assert.All(SignatureNames(twice), name => Assert.True(Signing.VerifySignature(reader.AcroFields, name).Verify()));
                var position = reader.AcroFields.GetFieldPositions("Customer_2")[0];
                Assert.Equal(1, position.page);
                Assert.Equal(100, position.position.Left, 1);
                Assert.Equal(842 - 600, position.position.Top, 1);
            }
        }

        [Fact]
        public void PlaceSignature_keeps_a_PdfA_document_PdfA()
        {
            // The input is turned into PDF/A first. After signing, the checks below expect
            // PDF/A-2B and a valid signature.
            var signed = Signing.PlaceSignature(Pdfs.PdfA(Pdfs.Text("Contract")), TestPki.SignerWithKey(), Field("Customer"), null, false, true);

            using (var reader = new PdfReader(signed))
            {
                Assert.True(General.CheckDocumentIsPdfA(reader, out var level));
                Assert.Equal(PdfAConformanceLevel.PDF_A_2B, level);
            }

            Assert.True(Signing.ValidateFileSignatures(signed));
        }

        [Fact]
        public void SignPdfInvisibly_uses_the_callers_hash_algorithm_and_standard()
        {
            // The certificate overload gets SHA512 with "CMS" and the PFX overload gets SHA384
            // with "CADES". Each must show up as the signer's digest OID and as the matching
            // SubFilter.
            var byCertificate = Signing.SignPdfInvisibly(Pdfs.Text("Contract"), TestPki.SignerWithKey(), false, "SHA512", "CMS");
            var byPfx = Signing.SignPdfInvisibly(Pdfs.Text("Contract"), TestPki.Pfx, TestPki.Password, false, "SHA384", "CADES");

            var name = SignatureNames(byCertificate).Single();
            Assert.True(Signing.VerifySignatures(byCertificate));
            Assert.Equal("2.16.840.1.101.3.4.2.3", Signer(byCertificate, name).DigestAlgOid);
            Assert.Equal("/adbe.pkcs7.detached", SubFilter(byCertificate, name));

            name = SignatureNames(byPfx).Single();
            Assert.True(Signing.VerifySignatures(byPfx));
            Assert.Equal("2.16.840.1.101.3.4.2.2", Signer(byPfx, name).DigestAlgOid);
            Assert.Equal("/ETSI.CAdES.detached", SubFilter(byPfx, name));
        }

        [Fact]
        public void SignPdfWithVisibleStamp_places_the_stamp_by_default_or_as_asked()
        {
            var pdf = Pdfs.Text("Page one", "Page two");
            // Without a name, page or rectangle, the assertions expect the field "Signature" on
            // the last page (page 2 here), at left 100, with the reason "Confirmation Signature".
            var byDefault = Signing.SignPdfWithVisibleStamp(pdf, TestPki.SignerWithKey(), false);
            var asked = Signing.SignPdfWithVisibleStamp(pdf, TestPki.SignerWithKey(), false, "My.Stamp", 1, new RectangleF(50, 100, 200, 60), "Approved");

            Assert.True(Signing.VerifySignatures(byDefault));
            Assert.True(Signing.VerifySignatures(asked));
            using (var reader = new PdfReader(byDefault))
            {
                var position = reader.AcroFields.GetFieldPositions("Signature")[0];
                Assert.Equal(2, position.page);
                Assert.Equal(100, position.position.Left, 1);
                Assert.Equal("Confirmation Signature", reader.AcroFields.GetSignatureDictionary("Signature").GetAsString(new PdfName("Reason")).ToUnicodeString());
            }

            using (var reader = new PdfReader(asked))
            {
                // The requested name "My.Stamp" is looked up as "My_Stamp", with the dot replaced
                // by an underscore.
                var position = reader.AcroFields.GetFieldPositions("My_Stamp")[0];
                Assert.Equal(1, position.page);
                Assert.Equal(50, position.position.Left, 1);
                // Y 100 from the top of an 842-high page gives a top edge of 742.
                Assert.Equal(842 - 100, position.position.Top, 1);
                Assert.Equal("Approved", reader.AcroFields.GetSignatureDictionary("My_Stamp").GetAsString(new PdfName("Reason")).ToUnicodeString());
            }
        }

        [Fact]
        public void SignPdfWithVisibleStampExternal_signs_with_the_certificates_key()
        {
            var signed = Signing.SignPdfWithVisibleStampExternal(Pdfs.Text("Contract"), TestPki.SignerWithKey(), false, false);

            Assert.Equal(new[] { "Signature" }, SignatureNames(signed));
            Assert.True(Signing.VerifySignatures(signed));
        }

        [Fact]
        public void Validation_passes_a_signed_document_and_fails_a_changed_or_partly_signed_one()
        {
            var signed = Signing.SignPdfInvisibly(Pdfs.Text("Contract"), TestPki.Pfx, TestPki.Password, false);
            Assert.True(Signing.ValidateFileSignatures(signed));
            Assert.True(Signing.VerifySignatures(signed));

            // The signed page's height changed from 842 to 843
            var changed = (byte[])signed.Clone();
            // This finds the first "842" after the first "/MediaBox". IndexOf throws if either
            // string is absent.
            var at = IndexOf(changed, System.Text.Encoding.ASCII.GetBytes("842"), IndexOf(changed, System.Text.Encoding.ASCII.GetBytes("/MediaBox"), 0));
            // The third digit is turned into '3', giving 843. The bytes inside the signed range
            // change, so both checks must fail.
            changed[at + 2] = (byte)'3';
            Assert.False(Signing.ValidateFileSignatures(changed));
            Assert.False(Signing.VerifySignatures(changed));

            // An unsigned revision appended after the signature
            byte[] appended;
            using (var reader = new PdfReader(signed))
            using (var output = new MemoryStream())
            {
                // Append mode keeps the signed bytes intact, but the new revision lies outside the
                // signature's byte range, and ValidateFileSignatures must reject that.
                using (var stamper = new PdfStamper(reader, output, '\0', true))
                {
                    stamper.MoreInfo = new System.Collections.Generic.Dictionary<string, string> { { "Title", "Changed" } };
                }

                appended = output.ToArray();
            }

            Assert.False(Signing.ValidateFileSignatures(appended));
            // A document with no signature at all also fails validation.
            Assert.False(Signing.ValidateFileSignatures(Pdfs.Text("Unsigned")));
        }

        [Fact]
        public void GetCertificateDetails_lists_each_signatures_signer()
        {
            var once = Signing.SignPdfInvisibly(Pdfs.Text("Contract"), TestPki.Pfx, TestPki.Password, false);
            // The second signature uses the same signer through an X509Certificate2 rather than
            // the PFX, so both entries carry the same CN and serial number.
            var twice = Signing.SignPdfInvisibly(once, TestPki.SignerWithKey(), false);

            var details = General.GetCertificateDetails(twice);

            Assert.Equal(2, details.Count);
            Assert.All(details, d => Assert.Equal("Torbenix Test Signer", d.SubjectDN.Cn));
            Assert.All(details, d => Assert.Equal(TestPki.Signer.SerialNumber.ToString(), d.SerialNumber));
        }

        [Fact]
        public void Signing_fails_with_a_wrong_pfx_password_or_without_a_private_key()
        {
            var pdf = Pdfs.Text("Contract");

            // A wrong PFX password must surface as an IOException or a subtype of it.
            Assert.ThrowsAny<IOException>(() => Signing.SignPdfInvisibly(pdf, TestPki.Pfx, "wrong", false));
            Assert.ThrowsAny<Exception>(() => Signing.SignPdfInvisibly(pdf, TestPki.SignerWithoutKey(), false));
            var e = Assert.ThrowsAny<Exception>(() => Signing.PlaceSignature(pdf, TestPki.SignerWithoutKey(), Field("Customer"), null, false, false));
            // Only PlaceSignature's exception message is checked, and it must contain this text.
            Assert.Contains("contains no private key", e.Message);
        }

        /// <summary>
        /// This is a plain linear search that returns the first match at or after from, or throws
        /// when there is none. The Count() call compares every byte of the pattern, and a count of
        /// zero means a full match.
        /// </summary>
        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (var i = from; i + pattern.Length <= data.Length; i++)
            {
                if (pattern.Where((b, j) => data[i + j] != b).Count() == 0)
                {
                    return i;
                }
            }

            throw new InvalidOperationException("Not found");
        }
    }
}
