/*
 * Tests the PDF placeholder jobs. Placeholder text in braces is written onto A4 pages (595 x 842
 * points) by PlaceholderPdfs, and ParseAdvancedPlaceholders reads it back into typed models with
 * positions, sizes, flags and labels. Text is placed with a bottom-based y, and the parser reports
 * y from the top, so a baseline at 200 becomes 642. Further tests cover the simple marker search,
 * replacing signature fields with hidden placeholders and reading them back, making AcroFields
 * from parsed placeholders (including PDF/A and signed input), and the hashed unique identifiers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using iTextSharp.text.pdf;
using Torbenix.RenmeVia.Utils.Pdf;
using Torbenix.RenmeVia.Utils.Pdf.Models.General;
using Torbenix.RenmeVia.Utils.Pdf.Models.Parsing;
using Torbenix.RenmeVia.Utils.Pdf.Types;
using Xunit;
using PdfParsing = Torbenix.RenmeVia.Utils.Pdf.Parsing;
using Line = Torbenix.Tests.Parsing.PlaceholderPdfs.Line;

namespace Torbenix.Tests.Parsing
{
    /// <summary>The placeholder jobs: Pdf.Parsing, the placeholder models and the fields made from placeholders.</summary>
    public class ParsingTests
    {
        // One placeholder of each type on page 1 (the signature split over two chunks), a text field and a
        // right-to-left labelled signature on page 2.
        private static readonly Line[] AllTypes =
        {
            new Line(1, 100, 200, "{S, 10, 5, 50,", " 20, O, R, 2, \"Kunde\", sigKunde}"),
            new Line(1, 100, 400, "{C,0,0,5,5,M,check,1,\"Agree\",agree1}"),
            new Line(1, 100, 100, "{D,0,0,F,10,sigKunde}"),
            new Line(1, 300, 100, "{L,0,0,F,10,\"Ort?\",sigKunde}"),
            new Line(1, 100, 50, "{LD,0,0,T,10,\"\\, \",\"Ort und Datum?\",sigKunde}"),
            new Line(1, 300, 50, "{SI,0,0,F,8,\"Info?\",sigKunde}"),
            new Line(2, 100, 400, "{T,0,0,80,10,O,T,1,\"Note\",note1,12,0,100}"),
            new Line(2, 100, 200, "{S,0,0,50,20,M,N,1,\"[RTL:abc]\"}"),
        };

        /// <summary>
        /// Writes the lines into a fresh PDF and parses it.
        /// </summary>
        private static List<Placeholder> Parse(params Line[] lines) => PdfParsing.ParseAdvancedPlaceholders(PlaceholderPdfs.Write(lines));

        [Fact]
        public void ParseAdvancedPlaceholdersReadsEveryTypeWithItsPositionAndSortsThem()
        {
            List<Placeholder> placeholders = Parse(AllTypes);

            // The expected order groups by type rather than by page: the signature-related fields
            // come first, then the checkbox, the text field and the signatures. The page-2
            // signature comes before the page-1 signature.
            Assert.Equal(
                new[] { PlaceholderType.Date, PlaceholderType.Location, PlaceholderType.LocationDate, PlaceholderType.SignatureInfo,
                        PlaceholderType.Checkbox, PlaceholderType.Text, PlaceholderType.Signature, PlaceholderType.Signature },
                placeholders.Select(p => p.PlaceholderType).ToArray());

            var signature = (PlaceholderSignature)placeholders[7];
            Assert.Equal("{S, 10, 5, 50, 20, O, R, 2, \"Kunde\", sigKunde}", signature.Value);
            Assert.Equal(1, signature.PageNumber);
            // The y value is measured from the top: 842 - 200 = 642.
            Assert.Equal(new PointF(100, 642), signature.PositionPoints);
            // The x offset of 10 mm, about 28.35 points, moves x from 100 to 128.
            Assert.Equal(new PointF(128, 600), signature.PositionPointsWithOffset);
            // 50 x 20 mm is about 141.7 x 56.7 points, cut to the whole numbers 141 x 56.
            Assert.Equal(new Size(141, 56), signature.SizePoints);
            Assert.Equal(new SizeF(595, 842), signature.PageSizePoints);
            // "O" gives Required false and "R" gives Rotated true; the right-to-left placeholder's
            // "M" and "N" give true and false.
            Assert.False(signature.Required);
            Assert.True(signature.Rotated);
            Assert.Equal(2, signature.SequenceNumber);
            Assert.Equal("Kunde", signature.Label);
            Assert.Equal("sigKunde", signature.Identifier);
            Assert.False(signature.AlreadyEmbedded);

            var rtl = (PlaceholderSignature)placeholders[6];
            // The "[RTL:abc]" label is read back reversed, as "cba".
            Assert.Equal(("cba", 2, true, false), (rtl.Label, rtl.PageNumber, rtl.Required, rtl.Rotated));

            var checkbox = (PlaceholderCheckbox)placeholders[4];
            Assert.Equal(("check", "agree1", "Agree"), (checkbox.Style, checkbox.Identifier, checkbox.Label));
            var text = (PlaceholderText)placeholders[5];
            // The "T" in the seventh field selects the serif font, and the last three fields are
            // font size 12 and the minimum 0 and maximum 100 characters.
            Assert.Equal((true, 12f, 0, 100, "note1"), (text.UseSerifFont, text.FontSize, text.MinimumCharactersCount, text.MaximumCharactersCount, text.Identifier));
            var locationDate = (PlaceholderLocationDate)placeholders[2];
            // The written separator is "\, " in the PDF text; the escaped comma does not split the
            // field, and the backslash is dropped.
            Assert.Equal((", ", "Ort und Datum?", "sigKunde"), (locationDate.Separator, locationDate.DialogText, locationDate.SignatureFieldReference));
            Assert.Equal("Info?", ((PlaceholderSignatureInfo)placeholders[3]).DialogText);

            // A signature whose dictionary stores the placeholder's position (rounded to tens) is already embedded.
            var embedded = (PlaceholderSignature)PdfParsing.ParseAdvancedPlaceholders(PlaceholderPdfs.Signed("{S,0,0,50,20,M,N,1,\"Kunde\"}", "104.5;647")).Single();
            Assert.True(embedded.AlreadyEmbedded);
        }

        [Fact]
        public void MalformedPlaceholdersRaisePlaceholderFormatException()
        {
            // not closed
            Assert.Throws<PlaceholderFormatException>(() => Parse(new Line(1, 100, 200, "{S,0,0,50,20,M,N,1,\"Kunde\"")));
            // too few fields for a signature (7) and for a text field
            var tooFew = Assert.Throws<PlaceholderFormatException>(() => Parse(new Line(1, 100, 200, "{S,0,0,50,20,M}")));
            // "{S,0,0,50,20,M}" has six fields, and the message names that count.
            Assert.Contains("does only contain 6 fields", tooFew.Message);
            // This text placeholder has eleven fields; it stops after the font size.
            Assert.Throws<PlaceholderFormatException>(() => Parse(new Line(1, 100, 200, "{T,0,0,80,10,O,T,1,\"Note\",note1,12}")));
            // an offset that is no number
            Assert.Throws<PlaceholderFormatException>(() => Parse(new Line(1, 100, 200, "{C,x,0,5,5,M,check,1,\"Agree\",agree1}")));
            // An empty byte array gives an ArgumentException, not a format error.
            Assert.Throws<ArgumentException>(() => PdfParsing.ParseAdvancedPlaceholders(new byte[0]));
        }

        [Fact]
        public void ParseSimpleSignaturePlaceholdersFindsEachMarker()
        {
            // Page 1 has the marker after other text and on its own line; page 2 has it split over
            // two chunks, so the search must read across chunks.
            byte[] pdf = PlaceholderPdfs.Write(
                new Line(1, 100, 200, "Unterschrift: "), new Line(1, 300, 200, "#SIG#"), new Line(1, 100, 400, "#SIG#"),
                new Line(2, 50, 700, "#SI", "G#"));

            // Here the offsets 10 and 5 and the size 100 x 50 are in points.
            List<SimpleSignaturePlaceholder> found = PdfParsing.ParseSimpleSignaturePlaceholders(pdf, "#SIG#", 10, 5, 100, 50, "Kunde", true, false);

            // x is the marker x plus 10, so 300 gives 310. y is 842 - y - height + 5, so 200 gives
            // 842 - 200 - 50 + 5 = 597. Sequence numbers restart at 0 on each page.
            Assert.Equal(
                new[] { (1, 0, 310f, 597f), (1, 1, 110f, 397f), (2, 0, 60f, 97f) },
                found.Select(p => (p.PageNumber, p.SequenceNumber, p.XPoints, p.YPoints)));
            Assert.All(found, p => Assert.Equal((50f, 100f, "Kunde", true, false, 842f, 595f), (p.Height, p.Width, p.Label, p.Mandatory, p.Rotated, p.PageHeight, p.PageWidth)));
        }

        [Fact]
        public void ReplacedSignatureFieldsAreReadBackFromTheirHiddenPlaceholders()
        {
            // Each signature field is replaced by hidden placeholder text that carries the label
            // and rotation flag from the dictionary.
            byte[] replaced = PlaceholderSignature.ReplaceSignatureFieldsByPlaceholders(PlaceholderPdfs.SignatureFields(),
                new Dictionary<string, Tuple<string, bool>> { { "Sig1", Tuple.Create("Kunde", false) }, { "Sig2", Tuple.Create("Berater", true) } });

            // After the replacement no AcroFields remain.
            Assert.Empty(General.GetAcroFields(replaced));

            IList<Torbenix.RenmeVia.Utils.Pdf.Models.Embedding.FormFields.SignatureField> fields = PdfParsing.GetSignaturesfromReport(replaced);
            Assert.Equal(new[] { "Kunde", "Berater" }, fields.Select(f => f.Label));
            Assert.All(fields, f => Assert.Equal((1, new SizeF(595, 842)), (f.PageNumber, f.PageSize)));
            // The geometry uses a top-based y taken from the upper edge of the field's Rect: 842 -
            // 256.693. The width is 241.732 - 100 = 141.732.
            AssertNear(new RectangleF(100, 842 - 256.693f, 141.732f, 56.693f), fields[0].Geometry);
            AssertNear(new RectangleF(300, 842 - 570.866f, 170.079f, 70.866f), fields[1].Geometry);

            // The advanced parser reads the same text: rotation as written, and the running index as sequence number.
            List<PlaceholderSignature> placeholders = PdfParsing.ParseAdvancedPlaceholders(replaced).Cast<PlaceholderSignature>().ToList();
            // The advanced parser reads rotation as written and uses the running index as the
            // sequence number.
            Assert.Equal(new[] { ("Kunde", false, 0), ("Berater", true, 1) }, placeholders.Select(p => (p.Label, p.Rotated, p.SequenceNumber)));
        }

        [Fact]
        public void CreateAcroFieldsFromPlaceholdersMakesFieldsAtThePlaceholders()
        {
            // Only page 1 is used, which holds six placeholders.
            Line[] lines = AllTypes.Where(l => l.Page == 1).ToArray();
            byte[] pdf = PlaceholderPdfs.Write(lines);
            List<Placeholder> placeholders = PdfParsing.ParseAdvancedPlaceholders(pdf);

            byte[] result = General.CreateAcroFieldsFromPlaceholders(pdf, placeholders, 0, false, out bool conflict);

            Assert.False(conflict);
            Dictionary<string, AcroField> fields = General.GetAcroFields(result).ToDictionary(f => f.Key);
            // Each placeholder yields one field.
            Assert.Equal(6, fields.Count);
            // The signature field is named by the hash of its top-based position, page and label.
            AcroField signature = fields[Placeholder.ComputeUniqueIdentifier(new PointF(100, 642), 1, "Kunde")];
            Assert.Equal(new Rectangle(128, 242, 141, 56), signature.Position);
            Assert.Equal(AcroFieldType.Checkbox, fields["agree1"].Type);
            // The 5 mm checkbox is about 14.17 points wide and high, cut to 14.
            Assert.Equal(new Rectangle(100, 414, 14, 14), fields["agree1"].Position);
            foreach (SignatureRelatedPlaceholder related in placeholders.OfType<SignatureRelatedPlaceholder>())
            {
                // Each signature-related placeholder becomes a text field named by its
                // ComputeUniqueIdentifier(0).
                Assert.Equal(AcroFieldType.Text, fields[related.ComputeUniqueIdentifier(0)].Type);
            }

            // With PDF/A input and the flag set, the output still passes the PDF/A check and has
            // all six fields.
            byte[] pdfA = General.CreateAcroFieldsFromPlaceholders(Torbenix.Tests.Pdf.Pdfs.PdfA(pdf), placeholders, 0, true, out conflict);
            Assert.Equal(6, General.GetAcroFields(pdfA).Count);
            using (var reader = new PdfReader(pdfA))
            {
                Assert.True(General.CheckDocumentIsPdfA(reader, out _));
            }

            // A signed document gets no non-signature fields.
            byte[] signed = PlaceholderPdfs.Signed("{C,0,0,5,5,M,check,1,\"Agree\",agree1}", "0;0");
            // The same array instance comes back unchanged, and conflict reports the signed
            // document.
            Assert.Same(signed, General.CreateAcroFieldsFromPlaceholders(signed, PdfParsing.ParseAdvancedPlaceholders(signed), 0, false, out conflict));
            Assert.True(conflict);
        }

        [Fact]
        public void UniqueIdentifierAndParsingIdentifier()
        {
            string expected;
            using (MD5 md5 = MD5.Create())
            {
                // The expected identifier is the MD5 of "page-x-y-label" in UTF-8, written as
                // upper-case hex, with x and y cut to whole tens: 123.7 and 49.9 become 120 and
                // 40.
                expected = string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes("2-120-40-Kunde")).Select(b => b.ToString("X2")));
            }

            Assert.Equal(expected, Placeholder.ComputeUniqueIdentifier(new PointF(123.7f, 49.9f), 2, "Kunde"));
            Assert.Equal(expected, Placeholder.ComputeUniqueIdentifier(new PointF(120f, 40f), 2, "Kunde"));

            // One parsing identifier per enum value, in declaration order.
            Assert.Equal(new[] { "S", "D", "L", "LD", "CP", "C", "T", "SI" },
                Enum.GetValues(typeof(PlaceholderType)).Cast<PlaceholderType>().Select(Placeholder.DetermineParsingIdentifier));
            // A value outside the enum throws a format exception.
            Assert.Throws<PlaceholderFormatException>(() => Placeholder.DetermineParsingIdentifier((PlaceholderType)99));
        }

        /// <summary>
        /// Compares the four rectangle components with a tolerance of 0.01.
        /// </summary>
        private static void AssertNear(RectangleF expected, RectangleF actual)
        {
            Assert.Equal(new[] { expected.X, expected.Y, expected.Width, expected.Height }, new[] { actual.X, actual.Y, actual.Width, actual.Height },
                new FloatComparer(0.01f));
        }

        private class FloatComparer : IEqualityComparer<float>
        {
            private readonly float _tolerance;

            public FloatComparer(float tolerance) => _tolerance = tolerance;

            public bool Equals(float x, float y) => Math.Abs(x - y) <= _tolerance;

            /// <summary>
            /// A constant hash code sends every pair to Equals; hashing the floats themselves would
            /// separate values that lie within the tolerance.
            /// </summary>
            public int GetHashCode(float obj) => 0;
        }
    }
}
