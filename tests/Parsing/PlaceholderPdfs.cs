using System.IO;
using System.Linq;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Torbenix.Tests.Pdf;

namespace Torbenix.Tests.Parsing
{
    /// <summary>PDFs with placeholder text for the parsing tests.</summary>
    internal static class PlaceholderPdfs
    {
        /// <summary>One text line: page, baseline start and the chunks shown one after another (a placeholder split over several).</summary>
        internal class Line
        {
            public Line(int page, float x, float y, params string[] chunks)
            {
                Page = page;
                X = x;
                Y = y;
                Chunks = chunks;
            }

            public int Page { get; }
            public float X { get; }
            public float Y { get; }
            public string[] Chunks { get; }
        }

        /// <summary>A4 pages (595 x 842) with the lines in 10 pt Helvetica.</summary>
        public static byte[] Write(params Line[] lines)
        {
            using (var ms = new MemoryStream())
            using (var doc = new Document(PageSize.A4, 36, 36, 36, 36))
            using (var writer = PdfWriter.GetInstance(doc, ms))
            {
                doc.Open();
                BaseFont font = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, false);
                for (int page = 1; page <= lines.Max(l => l.Page); page++)
                {
                    doc.NewPage();
                    PdfContentByte cb = writer.DirectContent;
                    foreach (Line line in lines.Where(l => l.Page == page))
                    {
                        cb.BeginText();
                        cb.SetFontAndSize(font, 10);
                        cb.SetTextMatrix(line.X, line.Y);
                        foreach (string chunk in line.Chunks)
                        {
                            cb.ShowText(chunk);
                        }

                        cb.EndText();
                    }
                }

                doc.Close();
                return ms.ToArray();
            }
        }

        /// <summary>
        /// An A4 page showing <paramref name="text"/> at (100, 200) with a signature field "Signed1" whose signature
        /// dictionary stores the placeholder position <paramref name="placeholderPosition"/>. Written by hand: the
        /// replacement makes no signature fields.
        /// </summary>
        public static byte[] Signed(string text, string placeholderPosition) => Pdfs.Raw(
            "<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [4 0 R] /SigFlags 3 >> >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Annots [4 0 R] /Contents 6 0 R /Resources << /Font << /F1 7 0 R >> >> >>",
            "<< /Type /Annot /Subtype /Widget /FT /Sig /T (Signed1) /F 4 /Rect [100 200 241 256] /P 3 0 R /V 5 0 R >>",
            $"<< /Type /Sig /Filter /Adobe.PPKLite /SubFilter /adbe.pkcs7.detached /ByteRange [0 10 20 10] /Contents <00> /PlaceholderPosition ({placeholderPosition}) >>",
            Pdfs.Stream("", $"BT /F1 10 Tf 100 200 Td ({text}) Tj ET"),
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");

        /// <summary>
        /// An A4 page with two empty signature fields: "Sig1" at (100,200)-(100+50mm, 200+20mm) and "Sig2" at
        /// (300,500)-(300+60mm, 500+25mm).
        /// </summary>
        public static byte[] SignatureFields() => Pdfs.Raw(
            "<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [4 0 R 5 0 R] /SigFlags 1 >> >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Annots [4 0 R 5 0 R] >>",
            "<< /Type /Annot /Subtype /Widget /FT /Sig /T (Sig1) /F 4 /Rect [100 200 241.732 256.693] /P 3 0 R >>",
            "<< /Type /Annot /Subtype /Widget /FT /Sig /T (Sig2) /F 4 /Rect [300 500 470.079 570.866] /P 3 0 R >>");
    }
}
