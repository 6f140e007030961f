/*
 * Exercises the Embedding jobs that need no signing. Each result is checked by reading it back
 * with PdfReader, by matching operators in the inflated content from Pdfs.Inflated, or by
 * extracting page text with General. Field, IsReadOnly and Images are the shared read-back
 * helpers. Several cases check that input with nothing to do comes back as the same array instance
 * (Assert.Same), not as a copy. Positions are given with a top-left origin on an A4 page of 842
 * points, and the tests trace how they turn into PDF coordinates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using iTextSharp.text.pdf;
using Torbenix.RenmeVia.Utils.Pdf;
using Torbenix.RenmeVia.Utils.Pdf.Models.Embedding;
using Torbenix.RenmeVia.Utils.Pdf.Models.Embedding.DataFields;
using Torbenix.RenmeVia.Utils.Pdf.Models.Embedding.FormFields;
using Torbenix.RenmeVia.Utils.Pdf.Models.Parsing;
using Torbenix.RenmeVia.Utils.Pdf.Models.Signing;
using Torbenix.Tests.DigitalSigning;
using Torbenix.Tests.Pdf;
using Xunit;
using TextField = Torbenix.RenmeVia.Utils.Pdf.Models.Embedding.DataFields.TextField;

namespace Torbenix.Tests.Embed
{
    /// <summary>The jobs of Pdf.Embedding that need no signing: fields data, form filling, images, texts, comments, certificates.</summary>
    public class EmbeddingTests
    {
        /// <summary>
        /// Lets AddFieldsData run with a null configuration, because nothing is signed.
        /// </summary>
        private static readonly EmbeddingOptions NoSigning = EmbeddingOptions.DoNotSignDocument;

        /// <summary>
        /// Gives null for a field the document lacks; AddFieldsDataChecksItsArguments relies on
        /// this.
        /// </summary>
        private static string Field(byte[] pdf, string name)
        {
            using (var reader = new PdfReader(pdf))
            {
                return reader.AcroFields.GetField(name);
            }
        }

        /// <summary>
        /// Reads the Ff flags of the field item's first merged dictionary; with no Ff entry the
        /// field counts as writable. FF_READ_ONLY is bit 1, so Ff = 1 or 3 is read-only, and Ff = 2
        /// is not.
        /// </summary>
        private static bool IsReadOnly(byte[] pdf, string name)
        {
            using (var reader = new PdfReader(pdf))
            {
                var flags = reader.AcroFields.GetFieldItem(name).GetValue(0).Get(new PdfName("Ff")) as PdfNumber;
                return flags != null && ((int)flags.DoubleValue & PdfFormField.FF_READ_ONLY) != 0;
            }
        }

        /// <summary>
        /// Counts "/Subtype /Image" occurrences in the inflated file, not distinct images, so the
        /// tests compare it only with 0.
        /// </summary>
        private static int Images(byte[] pdf) => Regex.Matches(Pdfs.Inflated(pdf), @"/Subtype\s*/Image").Count;

        /// <summary>
        /// ExtractAllComments must give back this title, text, page and geometry unchanged.
        /// </summary>
        private static Comment Comment() => new Comment
        {
            Title = "Anna Huber", Text = "Bitte Seite 2 prüfen", PageNumber = 1, PageSize = EmbeddingData.A4, Geometry = new RectangleF(120, 200, 24, 24)
        };

        [Fact]
        public void AddFieldsDataWithoutSigningFillsTheFieldsAndEmbedsTheSignatureImage()
        {
            // The form has "name", "agree", "date" and the signature's pushbutton on page 1.
            byte[] form = EmbeddingData.Form();
            var data = new FieldsData
            {
                Comments = { Comment() },
                Checkboxes =
                {
                    new Checkbox { Identifier = "agree", Checked = true, PageNumber = 1, PageSize = EmbeddingData.A4 },
                    // no such field: an "X" is drawn in its box instead
                    new Checkbox { Identifier = "missing", Checked = true, PageNumber = 1, PageSize = EmbeddingData.A4, Geometry = new RectangleF(300, 300, 12, 12) }
                },
                TextFields = { new TextField { UniqueIdentifier = "name", Value = "Anna Huber", PageNumber = 1 } },
                SignatureRelatedFields = { new SignatureRelatedField { UniqueIdentifier = "date", Value = "13.12.2026", Type = SignatureRelatedFieldType.Date, PageNumber = 1 } },
                Signatures = { EmbeddingData.Signature() }
            };

            // The configuration may be null because NoSigning only embeds the signature image.
            byte[] pdf = Embedding.AddFieldsData(form, data, NoSigning, null);

            Assert.Equal("Anna Huber", Field(pdf, "name"));
            Assert.Equal("13.12.2026", Field(pdf, "date"));
            // A checked checkbox reads back as "Yes".
            Assert.Equal("Yes", Field(pdf, "agree"));
            // Every filled field, and the signature's pushbutton too, is made read-only.
            Assert.All(new[] { "name", "date", "agree", EmbeddingData.SignatureFieldName }, f => Assert.True(IsReadOnly(pdf, f), f));
            // The checkbox "missing" has no field, so its X is drawn as page text.
            Assert.Contains("X", General.ExtractTextFromPdf(pdf));
            // The form has no image, so any image in the result comes from the embedded signature.
            Assert.Equal(0, Images(form));
            Assert.True(Images(pdf) > 0);
            using (var reader = new PdfReader(pdf))
            {
                // the signature's top-left geometry (100, 712, 200 x 80) in PDF coordinates
                var box = reader.AcroFields.GetFieldPositions(EmbeddingData.SignatureFieldName)[0].position;
                // Tracing the top-left geometry on an 842-point page: bottom = 842 - 712 - 80 =
                // 50, top = 842 - 712 = 130, and x runs from 100 to 100 + 200 = 300.
                Assert.Equal(new[] { 100f, 50f, 300f, 130f }, new[] { box.Left, box.Bottom, box.Left + box.Width, box.Top });
            }
        }

        [Fact]
        public void AddFieldsDataChecksItsArguments()
        {
            byte[] form = EmbeddingData.Form();
            // A null PDF, data or options throw ArgumentNullException; a null configuration does
            // not, with NoSigning.
            Assert.Throws<ArgumentNullException>(() => Embedding.AddFieldsData(null, new FieldsData(), NoSigning, null));
            Assert.Throws<ArgumentNullException>(() => Embedding.AddFieldsData(form, null, NoSigning, null));
            Assert.Throws<ArgumentNullException>(() => Embedding.AddFieldsData(form, new FieldsData(), null, null));
            // Empty FieldsData returns the input array itself.
            Assert.Same(form, Embedding.AddFieldsData(form, new FieldsData(), NoSigning, null));

            // unknown fields are left out, the document stays readable
            var data = new FieldsData { TextFields = { new TextField { UniqueIdentifier = "nowhere", Value = "x", PageNumber = 1 } } };
            // A text field without a matching AcroField is skipped rather than created.
            Assert.Null(Field(Embedding.AddFieldsData(form, data, NoSigning, null), "nowhere"));

            // no list of signatures at all, with and without signing
            data.Signatures = null;
            // A null Signatures list is tolerated, even with Default options and no configuration,
            // since nothing is there to sign.
            Assert.Null(Field(Embedding.AddFieldsData(form, data, NoSigning, null), "nowhere"));
            Assert.Null(Field(Embedding.AddFieldsData(form, data, EmbeddingOptions.Default, null), "nowhere"));
        }

        [Fact]
        public void ExtractAllCommentsReadsBackTheCommentsAddFieldsDataWrote()
        {
            // Writes one comment into a plain text PDF and reads it back.
            byte[] pdf = Embedding.AddFieldsData(Pdfs.Text("one"), new FieldsData { Comments = { Comment() } }, NoSigning, null);

            Comment comment = Assert.Single(Embedding.ExtractAllComments(pdf));
            Assert.Equal("Anna Huber", comment.Title);
            Assert.Equal("Bitte Seite 2 prüfen", comment.Text);
            Assert.Equal(1, comment.PageNumber);
            Assert.Equal(new RectangleF(120, 200, 24, 24), comment.Geometry);
            // A PDF without comments gives an empty collection, not null.
            Assert.Empty(Embedding.ExtractAllComments(Pdfs.Text("one")));
        }

        [Fact]
        public void FillPdfFormFillsPlainFieldsWithAndWithoutFlattening()
        {
            // The two entries share the name "name"; the asserts show that the first one, "Anna
            // Huber", wins.
            var formData = new List<FormData> { new PlainField("name", "Anna Huber"), new PlainField("name", "Berta Bauer") };

            byte[] filled = Embedding.FillPdfForm(Pdfs.Form(), null, null, null, formData, false);
            Assert.Equal("Anna Huber", Field(filled, "name"));

            byte[] flattened = Embedding.FillPdfForm(Pdfs.Form(), null, null, null, formData, true);
            // Flattening removes all AcroFields but keeps the value as page text.
            Assert.Empty(General.GetAcroFields(flattened));
            Assert.Contains("Anna Huber", General.ExtractTextFromPdf(flattened));

            // FillPlainFields fills directly from its own list, so its one entry gives "Berta
            // Bauer".
            Assert.Equal("Berta Bauer", Field(Embedding.FillPlainFields(Pdfs.Form(), new[] { new PlainField("name", "Berta Bauer") }), "name"));
        }

        [Fact]
        public void AddImagesPlacesEachImageFromTheTopOfThePage()
        {
            byte[] pdf = Pdfs.Text("one");
            // An empty image list returns the same array instance.
            Assert.Same(pdf, Embedding.AddImages(pdf, new List<ImageData>()));

            using (var image = Image.FromStream(new MemoryStream(Pdfs.Png(20, 20, Color.Red))))
            {
                // The box is x 10, top 100, 100 wide and 50 high; the 20 x 20 image is scaled to
                // fit while its aspect is kept, so it becomes 50 x 50 (the height limits it), and
                // its bottom is 842 - 150 = 692.
                byte[] result = Embedding.AddImages(pdf, new[] { new ImageData(1, new RectangleF(10, 100, 100, 50), image) });

                Assert.Equal(0, Images(pdf));
                Assert.True(Images(result) > 0);
                // scaled to 50 x 50 (aspect kept), bottom at 842 - (100 + 50)
                Assert.Matches(@"50 0 0 50 10 692 cm", Pdfs.Inflated(result));
            }
        }

        [Fact]
        public void AddTextWritesALineAtEachPlaceholder()
        {
            byte[] pdf = Pdfs.Text("one", "two");
            // Empty text returns the same array.
            Assert.Same(pdf, Embedding.AddText(pdf, 1, 10, 10, ""));

            byte[] one = Embedding.AddText(pdf, 2, 100, 42, "Unterschrieben");
            Assert.Contains("Unterschrieben", General.ExtractTextFromPdf(one, 2));
            Assert.DoesNotContain("Unterschrieben", General.ExtractTextFromPdf(one, 1));
            Assert.Contains("100 800 Tm", Pdfs.Inflated(one));

            // The two placeholders differ only in their sixth argument, 1 and 2, and the text is
            // expected on both pages.
            var placeholders = new List<SimpleSignaturePlaceholder>
            {
                new SimpleSignaturePlaceholder(50, 100, 0, 0, null, 1, 0, false, false, 0, 0),
                new SimpleSignaturePlaceholder(50, 100, 0, 0, null, 2, 0, false, false, 0, 0)
            };
            byte[] both = Embedding.AddText(pdf, placeholders, "Geprüft", true, 10);
            Assert.Contains("Geprüft", General.ExtractTextFromPdf(both, 1));
            Assert.Contains("Geprüft", General.ExtractTextFromPdf(both, 2));
        }

        [Fact]
        public void AddColumnTextAndWatermarksWriteTheirText()
        {
            byte[] pdf = Pdfs.Text("one", "two");

            Assert.Contains("Kopie", General.ExtractTextFromPdf(Embedding.AddColumnText(pdf, 1, 50, 400, "Kopie", bold: true, color: Color.Red), 1));

            // A null page number writes the watermark on every page, here both.
            byte[] marked = Embedding.AddWatermarkText(pdf, null, 300, 400, "ENTWURF");
            Assert.Contains("ENTWURF", General.ExtractTextFromPdf(marked, 1));
            Assert.Contains("ENTWURF", General.ExtractTextFromPdf(marked, 2));
            // /ca is the fill opacity of the graphics state, so the watermark is drawn at half
            // opacity.
            Assert.Matches(@"/ca\s*0\.5", Pdfs.Inflated(marked));

            // a PDF/A document gets an embedded font and stays PDF/A
            byte[] pdfA = Embedding.AddWatermarkText(Pdfs.PdfA(Pdfs.Text("one")), 1, 300, 400, "ENTWURF");
            Assert.Contains("ENTWURF", General.ExtractTextFromPdf(pdfA, 1));
            Assert.Contains("/FontFile2", Pdfs.Inflated(pdfA));
            using (var reader = new PdfReader(pdfA))
            {
                Assert.True(General.CheckDocumentIsPdfA(reader, out _));
            }
        }

        [Fact]
        public void CreateCertificateObjectReadsPkcs12FromFileAndBytes()
        {
            byte[] pfx = TestPki.Pfx;
            // The temporary PFX file is deleted in finally, even when the assert fails.
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, pfx);
            try
            {
                Assert.True(Embedding.CreateCertificateObject(path, "secret").HasPrivateKey);
            }
            finally
            {
                File.Delete(path);
            }

            Assert.Contains("CN=Torbenix Test Signer", Embedding.CreateCertificateObject(pfx, "secret").Subject);
            // Null bytes give null instead of an exception.
            Assert.Null(Embedding.CreateCertificateObject((byte[])null));
            // A wrong password surfaces as a CryptographicException.
            Assert.ThrowsAny<CryptographicException>(() => Embedding.CreateCertificateObject(pfx, "wrong"));
        }

        [Fact]
        public void GenerateUniqueAcroFieldNameMakesDottedNamesFlat()
        {
            const string guid = "6f9619ff-8b86-d011-b42d-00c04fc964ff";
            // With a label and an identifier, the name is Label (identifier, guid).
            Assert.Equal("Kunde (customer, " + guid + ")", Embedding.GenerateUniqueAcroFieldName(null, guid, "customer", "Kunde"));
            // The dot in "Sig.1" becomes an underscore, so the name has no hierarchy.
            Assert.Equal("Sig_1 (" + guid + ")", Embedding.GenerateUniqueAcroFieldName("Sig.1", guid, null, null));
            // An empty name and a string that is not a GUID give only a parenthesized fresh
            // 36-character GUID.
            Assert.Matches(@"^\([0-9a-f-]{36}\)$", Embedding.GenerateUniqueAcroFieldName("", "no guid", null, null));
            // Guid.Empty is not kept as given: two calls give different names.
            Assert.NotEqual(Embedding.GenerateUniqueAcroFieldName("", Guid.Empty.ToString(), null, null), Embedding.GenerateUniqueAcroFieldName("", Guid.Empty.ToString(), null, null));
        }
    }
}
