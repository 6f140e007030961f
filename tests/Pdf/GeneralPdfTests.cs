/*
 * Exercises the static General helpers on small PDFs built by the Pdfs test factory: form filling
 * and flattening, XFA data replacement, merging and splitting, page appending, page sizes and
 * info, stamper choice, field inspection, text extraction, permissions, encryption and the content
 * hash. Each test builds its input bytes fresh and runs one or more General calls. It then reads
 * the result back through a PdfReader, another General call or the inflated document text. PDF/A
 * status is checked through CheckDocumentIsPdfA wherever a job should keep or drop it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml;
using iTextSharp.text.exceptions;
using iTextSharp.text.pdf;
using itextsharp.pdfa.iTextSharp.text.pdf;
using Torbenix.RenmeVia.Utils.Pdf;
using Torbenix.RenmeVia.Utils.Pdf.Models.General;
using Xunit;

namespace Torbenix.Tests.Pdf
{
    /// <summary>The form, document and PDF/A jobs of Pdf.General.</summary>
    public class GeneralPdfTests
    {
        /// <summary>
        /// Reads one AcroForm field's value, opening a fresh reader that is disposed before the
        /// string is returned.
        /// </summary>
        private static string Field(byte[] pdf, string name)
        {
            using (var reader = new PdfReader(pdf))
            {
                return reader.AcroFields.GetField(name);
            }
        }

        /// <summary>
        /// Reports whether the bytes are PDF/A, and the conformance level found, through
        /// CheckDocumentIsPdfA on a reader that is closed on return.
        /// </summary>
        private static bool IsPdfA(byte[] pdf, out PdfAConformanceLevel level)
        {
            using (var reader = new PdfReader(pdf))
            {
                return General.CheckDocumentIsPdfA(reader, out level);
            }
        }

        [Fact]
        public void FillAcroFieldsSetsValuesAndFlattensOnlyTheFilledFields()
        {
            byte[] form = Pdfs.Form();

            byte[] filled = General.FillAcroFields(form, new Dictionary<string, string> { { "name", "Anna Huber" } });
            Assert.Equal("Anna Huber", Field(filled, "name"));
            // A null dictionary must give back the very same array instance, not a copy.
            Assert.Same(form, General.FillAcroFields(form, null));

            // With the third argument true, only the filled field is flattened: "agree" stays an
            // interactive field, while the filled value turns into page text.
            byte[] flattened = General.FillAcroFields(form, new Dictionary<string, string> { { "name", "Anna Huber" } }, true);
            Assert.Equal(new[] { "agree" }, General.GetAcroFields(flattened).Select(f => f.Key));
            Assert.Contains("Anna Huber", General.ExtractTextFromPdf(flattened));
        }

        [Fact]
        public void FillXfaReplacesTheFormData()
        {
            var xml = new XmlDocument();
            xml.LoadXml("<form1><name>Anna Huber</name></form1>");

            string written = Pdfs.Inflated(General.FillXfa(Pdfs.Xfa(), xml));

            Assert.Contains("<xfa:data><form1><name>Anna Huber</name></form1></xfa:data>", written);
            // The data section must come out the same for the factory's XFA form built with and
            // without its flag.
            Assert.Contains("<xfa:data><form1><name>Anna Huber</name></form1></xfa:data>", Pdfs.Inflated(General.FillXfa(Pdfs.Xfa(false), xml)));
        }

        [Fact]
        public void MergePdfsKeepsBothDocumentsPagesAndFields()
        {
            // The second form adds a "city" field, so the merge must keep fields from both inputs;
            // keys are sorted so that their order after merging does not matter.
            byte[] merged = General.MergePdfs(Pdfs.Form(), Pdfs.Form("city", null));

            Assert.Equal(2, General.GetNumberOfPages(merged));
            Assert.Equal(new[] { "agree", "city", "name" }, General.GetAcroFields(merged).Select(f => f.Key).OrderBy(k => k));
            Assert.False(IsPdfA(merged, out _));
        }

        [Fact]
        public void MergePdfsKeepsPdfAOnlyWhenBothInputsAreIt()
        {
            byte[] pdfA = Pdfs.PdfA(Pdfs.Text("one"), PdfAConformanceLevel.PDF_A_1B);

            // The first input is PDF/A-1b and the second has the factory's default level; the
            // result still reports 1b, and page 2 holds the second document's text.
            byte[] merged = General.MergePdfs(pdfA, Pdfs.PdfA(Pdfs.Text("two")));
            Assert.True(IsPdfA(merged, out PdfAConformanceLevel level));
            Assert.Equal(PdfAConformanceLevel.PDF_A_1B, level);
            Assert.Equal("two", General.ExtractTextFromPdf(merged, 2).Trim());

            // When one input is not PDF/A, the result with true as the third argument is a plain
            // PDF but still holds both pages.
            byte[] mixed = General.MergePdfs(pdfA, Pdfs.Text("two"), true);
            Assert.False(IsPdfA(mixed, out _));
            Assert.Equal(2, General.GetNumberOfPages(mixed));
        }

        [Fact]
        public void SplitPdfTakesTheRangeAndKeepsPdfA()
        {
            byte[] pdf = Pdfs.Text("one", "two", "three");

            // Page numbers are 1-based and the range is inclusive: pages 2 to 3 of three give two
            // pages, starting with "two".
            byte[] part = General.SplitPdf(pdf, 2, 3);
            Assert.Equal(2, General.GetNumberOfPages(part));
            Assert.Equal("two", General.ExtractTextFromPdf(part, 1).Trim());

            // Splitting a PDF/A document keeps its conformance; 2b is the level the factory uses
            // by default.
            Assert.True(IsPdfA(General.SplitPdf(Pdfs.PdfA(pdf), 3, 3), out PdfAConformanceLevel level));
            Assert.Equal(PdfAConformanceLevel.PDF_A_2B, level);
        }

        [Fact]
        public void SplitPdfToSinglePagesGivesOneDocumentAPage()
        {
            List<byte[]> pages = General.SplitPdfToSinglePages(Pdfs.Text("one", "two", "three"));

            Assert.Equal(new[] { "one", "two", "three" }, pages.Select(p => General.ExtractTextFromPdf(p).Trim()));
            Assert.All(pages, p => Assert.Equal(1, General.GetNumberOfPages(p)));
            byte[] single = Pdfs.Text("one");
            // A single-page input comes back as the same array instance, and null gives an empty
            // list rather than an exception.
            Assert.Same(single, General.SplitPdfToSinglePages(single).Single());
            Assert.Empty(General.SplitPdfToSinglePages(null));
        }

        [Fact]
        public void FlattenPdfTurnsFieldsIntoPageContent()
        {
            byte[] filled = General.FillAcroFields(Pdfs.Form(), new Dictionary<string, string> { { "name", "Anna Huber" } });

            // Flattening removes every field, while the filled value stays visible as page text.
            byte[] flat = General.FlattenPdf(filled);

            Assert.Empty(General.GetAcroFields(flat));
            Assert.Contains("Anna Huber", General.ExtractTextFromPdf(flat));
        }

        [Fact]
        public void AppendPageAddsAPageWithTheText()
        {
            // The new page becomes page 2 and holds only the given text.
            byte[] appended = General.AppendPage(Pdfs.Text("one"), "Appended text", false);

            Assert.Equal(2, General.GetNumberOfPages(appended));
            Assert.Equal("Appended text", General.ExtractTextFromPdf(appended, 2).Trim());
        }

        [Fact]
        public void AppendPageToPdfAEmbedsTheFontAndStaysPdfA()
        {
            byte[] appended = General.AppendPage(Pdfs.PdfA(Pdfs.Text("one")), "Appended text", true);

            Assert.True(IsPdfA(appended, out _));
            Assert.Equal("Appended text", General.ExtractTextFromPdf(appended, 2).Trim());
            // /FontFile2 is the key of an embedded TrueType font program, which the appended text
            // on a PDF/A page needs.
            Assert.Contains("/FontFile2", Pdfs.Inflated(appended));
        }

        [Fact]
        public void PageCountSizesAndInfoAreRead()
        {
            // Merges a portrait A4 text page with a landscape A4 image page, so that the page
            // sizes differ: 595x842 points, then 842x595.
            byte[] pdf = General.MergePdfs(Pdfs.Text("portrait"), General.CreatePdfA4(new[] { Pdfs.Png(20, 10, Color.Red) }, true));

            Assert.Equal(2, General.GetNumberOfPages(pdf));
            Assert.Equal(new SizeF(595, 842), General.GetPageSize(pdf, 1));
            Assert.Equal(new SizeF(842, 595), General.GetPageSize(pdf, 2));
            // GetPageSizes keys the sizes by page number; ordering by key lines them up with pages
            // 1 and 2.
            Assert.Equal(new[] { new SizeF(595, 842), new SizeF(842, 595) }, General.GetPageSizes(pdf).OrderBy(p => p.Key).Select(p => p.Value));
            Assert.Throws<ArgumentNullException>(() => General.GetPageSize(null, 1));

            Dictionary<string, string> info = General.GetInfoDictionary(pdf);
            // Only the presence of the Producer key is asserted, not its value.
            Assert.Contains("Producer", info.Keys);
        }

        [Fact]
        public void StampersArePdfAOnlyForPdfAThatIsToBeKept()
        {
            // Each tuple is (input, preserve flag, expected PdfAStamper): only a PDF/A input with
            // the flag set gets the PDF/A stamper, and a plain input or a cleared flag gives an
            // ordinary one.
            foreach ((byte[] pdf, bool preserve, bool pdfA) in new[] { (Pdfs.Text("x"), true, false), (Pdfs.PdfA(Pdfs.Text("x")), true, true), (Pdfs.PdfA(Pdfs.Text("x")), false, false) })
            {
                using (var reader = new PdfReader(pdf))
                using (var ms = new System.IO.MemoryStream())
                using (PdfStamper stamper = General.GetStamper(reader, ms, preserve))
                {
                    Assert.Equal(pdfA, stamper is PdfAStamper);
                }

                using (var reader = new PdfReader(pdf))
                using (var ms = new System.IO.MemoryStream())
                {
                    // The signature stamper follows the same rule and must come with a signature
                    // appearance to configure.
                    PdfStamper stamper = General.GetSignatureStamper(reader, ms, preserve);
                    Assert.Equal(pdfA, stamper is PdfAStamper);
                    Assert.NotNull(stamper.SignatureAppearance);
                }
            }

            // The level reported is the one the document was created with, here 3a.
            Assert.True(IsPdfA(Pdfs.PdfA(Pdfs.Text("x"), PdfAConformanceLevel.PDF_A_3A), out PdfAConformanceLevel level));
            Assert.Equal(PdfAConformanceLevel.PDF_A_3A, level);
            Assert.False(IsPdfA(Pdfs.Text("x"), out _));
        }

        [Fact]
        public void GetAcroFieldsTellsTypesPositionsAndStates()
        {
            IList<AcroField> fields = General.GetAcroFields(Pdfs.Form());

            AcroField name = fields.Single(f => f.Key == "name");
            Assert.Equal(AcroFieldType.Text, name.Type);
            Assert.Equal(1, name.PageNumber);
            // The position is the widget rectangle in points as x, y, width and height.
            Assert.Equal(new Rectangle(50, 620, 200, 20), name.Position);
            Assert.Equal("name", name.DisplayName);
            AcroField agree = fields.Single(f => f.Key == "agree");
            Assert.Equal(AcroFieldType.Checkbox, agree.Type);
            // A checkbox's list items include its on-state name "Yes".
            Assert.Contains("Yes", agree.ListItems);
            // The two fields only need different tab orders, not a particular order.
            Assert.NotEqual(name.TabOrder, agree.TabOrder);
        }

        [Fact]
        public void HasNonEmptyFieldValueNeedsTheFieldAndAValue()
        {
            byte[] filled = General.FillAcroFields(Pdfs.Form(), new Dictionary<string, string> { { "name", "Anna" } });

            Assert.True(General.HasNonEmptyFieldValue(filled, "name"));
            // An unfilled field counts as empty, and a name the form lacks gives false rather than
            // an exception.
            Assert.False(General.HasNonEmptyFieldValue(Pdfs.Form(), "name"));
            Assert.False(General.HasNonEmptyFieldValue(filled, "missing"));
        }

        [Fact]
        public void ExtractTextReadsAllPagesARangeOrOnePage()
        {
            byte[] pdf = Pdfs.Text("one", "two", "three");

            // Spaces and line breaks are stripped before comparing, so only the page text and its
            // order count.
            Assert.Equal("onetwothree", General.ExtractTextFromPdf(pdf).Replace("\n", "").Replace(" ", ""));
            Assert.Equal("twothree", General.ExtractTextFromPdf(pdf, 2, 3).Replace("\n", "").Replace(" ", ""));
            Assert.Equal("three", General.ExtractTextFromPdf(pdf, 3).Trim());
            // A reversed range or a page past the end gives null, not an empty string or an
            // exception.
            Assert.Null(General.ExtractTextFromPdf(pdf, 3, 2));
            Assert.Null(General.ExtractTextFromPdf(pdf, 4));
        }

        [Fact]
        public void PermissionsPasswordsAndEncryption()
        {
            byte[] pdf = Pdfs.Text("secret");
            Assert.False(General.IsEncryptedPdf(pdf));
            // Bytes that are not a PDF at all give false rather than an exception.
            Assert.False(General.IsEncryptedPdf(new byte[] { 1, 2, 3 }));
            // Default permissions leave the document untouched and return the same instance.
            Assert.Same(pdf, General.SetPermissions(pdf, new PdfPermissions()));

            byte[] restricted = General.SetPermissions(pdf, new PdfPermissions { AllowFillIn = false, AllowCopy = false, PermissionsPassword = "owner" });
            Assert.True(General.IsEncryptedPdf(restricted));
            using (var reader = new PdfReader(restricted))
            {
                // Restricting fill-in and copying must clear both bits in the permissions mask,
                // while the printing bit stays set because printing was not restricted.
                Assert.Equal(0, (int)reader.Permissions & (PdfWriter.ALLOW_COPY | PdfWriter.ALLOW_FILL_IN));
                Assert.NotEqual(0, (int)reader.Permissions & PdfWriter.ALLOW_PRINTING);
            }

            byte[] encrypted = General.EncryptPdfAes256(pdf, "pw");
            Assert.True(General.IsEncryptedPdf(encrypted));
            // A wrong password raises BadPasswordException; the right one yields an unencrypted
            // copy that still holds the original text.
            Assert.Throws<BadPasswordException>(() => General.DecryptPdf(encrypted, "wrong"));
            byte[] decrypted = General.DecryptPdf(encrypted, "pw");
            Assert.False(General.IsEncryptedPdf(decrypted));
            Assert.Equal("secret", General.ExtractTextFromPdf(decrypted).Trim());
        }

        [Fact]
        public void DocumentContentHashIsASha256OfTheSignedRanges()
        {
            byte[] hash = General.GetDocumentContentHash(Pdfs.Text("x"));
            // 32 bytes is the length of a SHA-256 digest; the length holds for a PDF/A input too.
            Assert.Equal(32, hash.Length);
            Assert.Equal(32, General.GetDocumentContentHash(Pdfs.PdfA(Pdfs.Text("x"))).Length);
        }
    }
}
