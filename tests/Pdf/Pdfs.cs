/*
 * Builds small PDFs for the tests. Text, Form and PdfA go through the iTextSharp document, stamper
 * and copy calls; Form stamps fields onto a Text page, and PdfA copies existing pages.
 * SignatureWithImage, Xfa and the other hand-written fixtures go through Raw, which numbers its
 * string arguments as objects 1, 2, 3… in order, so each "n 0 R" inside them refers to the
 * argument at position n. Inflated turns output back into searchable text, including the content
 * of Flate-compressed streams.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using iTextSharp.text;
using iTextSharp.text.pdf;
using itextsharp.pdfa.iTextSharp.text.pdf;

namespace Torbenix.Tests.Pdf
{
    /// <summary>Small PDFs for the tests, made through the iTextSharp replacement (or, where it has no call for it, written by hand).</summary>
    internal static class Pdfs
    {
        /// <summary>A4 pages, each with one line of text at (50, 750).</summary>
        public static byte[] Text(params string[] pages)
        {
            using (var ms = new MemoryStream())
            using (var doc = new Document(PageSize.A4, 36, 36, 36, 36))
            using (var writer = PdfWriter.GetInstance(doc, ms))
            {
                doc.Open();
                BaseFont font = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, false);
                foreach (string text in pages)
                {
                    doc.NewPage();
                    PdfContentByte cb = writer.DirectContent;
                    cb.BeginText();
                    cb.SetFontAndSize(font, 12);
                    // The baseline starts at x 50, y 750 from the bottom-left corner, which is 92
                    // points below the top of the 842-point A4 page.
                    cb.SetTextMatrix(50, 750);
                    cb.ShowText(text);
                    cb.EndText();
                }

                // Closing the document writes the rest of the PDF into ms, so the bytes are read
                // only after it.
                doc.Close();
                return ms.ToArray();
            }
        }

        /// <summary>A text page with a text field at (50,600)-(250,620) and a checkbox (on value "Yes") below it.</summary>
        public static byte[] Form(string textField = "name", string checkbox = "agree")
        {
            // The fields are stamped on page 1 of a one-page document whose text is "Form".
            using (var reader = new PdfReader(Text("Form")))
            using (var ms = new MemoryStream())
            using (var stamper = new PdfStamper(reader, ms))
            {
                var text = new iTextSharp.text.pdf.TextField(stamper.Writer, new iTextSharp.text.Rectangle(50, 600, 250, 620), textField)
                    { Font = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, false), FontSize = 10 };
                stamper.AddAnnotation(text.GetTextField(), 1);
                // A null checkbox name leaves the form with the text field alone.
                if (checkbox != null)
                {
                    // The checkbox is a 20 x 20 box whose top edge is 20 points below the text
                    // field's bottom edge. It is exported as "Yes" when checked.
                    var box = new RadioCheckField(stamper.Writer, new iTextSharp.text.Rectangle(50, 560, 70, 580), checkbox, "Yes");
                    stamper.AddAnnotation(box.CheckField, 1);
                }

                // The stamper must be closed before ms.ToArray, or the array holds an incomplete
                // document.
                stamper.Close();
                return ms.ToArray();
            }
        }

        /// <summary>The pages of a PDF copied into a PDF/A document of the given level.</summary>
        public static byte[] PdfA(byte[] pdf, PdfAConformanceLevel level = PdfAConformanceLevel.PDF_A_2B)
        {
            using (var ms = new MemoryStream())
            using (var doc = new Document())
            using (var copy = new PdfACopy(doc, ms, level))
            using (var reader = new PdfReader(pdf))
            {
                doc.Open();
                // Reader pages are numbered from 1, so the loop runs up to NumberOfPages
                // inclusive.
                for (int i = 1; i <= reader.NumberOfPages; i++)
                {
                    copy.AddPage(copy.GetImportedPage(reader, i));
                }

                doc.Close();
                return ms.ToArray();
            }
        }

        /// <summary>
        /// A width x height bitmap filled with one colour, returned as PNG bytes.
        /// </summary>
        public static byte[] Png(int width, int height, Color color)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var g = Graphics.FromImage(bitmap))
            using (var ms = new MemoryStream())
            {
                g.Clear(color);
                bitmap.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// A 200x200 page with a signature field "Signature1" at (20,30)-(60,70) whose appearance draws a 2x2 RGB image
        /// (red, green / blue, white) with a soft mask (alpha 0, 128 / 255, 255), nested as a signature appearance nests it
        /// (AP/N → FRM → n2 → img1). Written by hand: the replacement has no call that makes image streams.
        /// </summary>
        public static byte[] SignatureWithImage() => Raw(
            "<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [4 0 R] /SigFlags 3 >> >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] /Annots [4 0 R] >>",
            "<< /Type /Annot /Subtype /Widget /FT /Sig /T (Signature1) /F 4 /Rect [20 30 60 70] /P 3 0 R /V 5 0 R /AP << /N 6 0 R >> >>",
            "<< /Type /Sig /Filter /Adobe.PPKLite /SubFilter /adbe.pkcs7.detached /ByteRange [0 10 20 10] /Contents <00> >>",
            FormXObject("<< /FRM 7 0 R >>", "/FRM Do"),
            FormXObject("<< /n2 8 0 R >>", "/n2 Do"),
            FormXObject("<< /img1 9 0 R >>", "q 40 0 0 40 0 0 cm /img1 Do Q"),
            Image("/DeviceRGB /SMask 10 0 R", "FF0000 00FF00 0000FF FFFFFF>"),
            Image("/DeviceGray", "00 80 FF FF>"));

        /// <summary>A page with an XFA form whose data holds &lt;form1&gt;&lt;name&gt;old&lt;/name&gt;&lt;/form1&gt;, or with no datasets.</summary>
        public static byte[] Xfa(bool datasets = true) => Raw(
            "<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [] /XFA 4 0 R >> >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] >>",
            Stream("", "<xdp:xdp xmlns:xdp=\"http://ns.adobe.com/xdp/\"><template xmlns=\"http://www.xfa.org/schema/xfa-template/2.8/\">"
                       + "<subform name=\"form1\"><field name=\"name\"/></subform></template>" + (datasets ? "<xfa:datasets xmlns:xfa=\"http://www.xfa.org/schema/xfa-data/1.0/\">"
                       + "<xfa:data><form1><name>old</name></form1></xfa:data></xfa:datasets>" : "") + "</xdp:xdp>"));

        /// <summary>The text of a PDF with its Flate streams inflated, to look into the written objects.</summary>
        public static string Inflated(byte[] pdf)
        {
            // ISO-8859-1 maps each byte to exactly one char, so match indexes in raw are also byte
            // offsets into pdf.
            string raw = Encoding.GetEncoding("ISO-8859-1").GetString(pdf);
            var text = new StringBuilder(raw);
            foreach (Match m in Regex.Matches(raw, "stream\r?\n"))
            {
                try
                {
                    // PDF Flate data is zlib-wrapped, and DeflateStream reads raw deflate, so the
                    // 2-byte zlib header after the keyword is skipped. For example, "stream\r\n"
                    // matched at index 100 (length 8) makes inflation start at byte 110.
                    using (var inflate = new DeflateStream(new MemoryStream(pdf, m.Index + m.Length + 2, pdf.Length - m.Index - m.Length - 2), CompressionMode.Decompress))
                    using (var reader = new StreamReader(inflate, Encoding.UTF8))
                    {
                        // The inflated text is appended after the raw text, so tests can search
                        // both the object dictionaries and the stream contents.
                        text.Append(reader.ReadToEnd());
                    }
                }
                catch (IOException)
                {
                    // not a Flate stream
                }
            }

            return text.ToString();
        }

        /// <summary>
        /// Each form XObject has a 40 x 40 box and names the XObjects its content draws with Do.
        /// </summary>
        private static string FormXObject(string xObjects, string content) => Stream($"/Type /XObject /Subtype /Form /BBox [0 0 40 40] /Resources << /XObject {xObjects} >>", content);

        /// <summary>
        /// A 2 x 2 image at 8 bits needs 12 bytes in RGB and 4 bytes in gray. That is 24 or 8 hex
        /// digits, with whitespace ignored and "&gt;" ending the data.
        /// </summary>
        private static string Image(string colorSpace, string hex) =>
            Stream($"/Type /XObject /Subtype /Image /Width 2 /Height 2 /BitsPerComponent 8 /Filter /ASCIIHexDecode /ColorSpace {colorSpace}", hex);

        /// <summary>
        /// Length counts the characters between "stream\n" and "\nendstream". Raw writes one byte
        /// per character, so this equals the byte length.
        /// </summary>
        internal static string Stream(string dict, string data) => $"<< {dict} /Length {data.Length} >>\nstream\n{data}\nendstream";

        internal static byte[] Raw(params string[] objects)
        {
            var pdf = new StringBuilder("%PDF-1.7\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                // The offset is taken before the object is appended, so it points at object i +
                // 1's "obj" line.
                offsets.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }

            int xref = pdf.Length;
            // The cross-reference section starts at object 0, the free-list head with generation
            // 65535. Its count therefore includes that entry.
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            // Each entry is a 10-digit offset, a 5-digit generation, "n" and a space plus newline,
            // which is the fixed 20-byte entry length.
            pdf.Append(string.Concat(offsets.Select(o => $"{o:D10} 00000 n \n")));
            // startxref gives the byte offset of the "xref" keyword. /Root 1 0 R makes the first
            // argument the catalog.
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }
    }
}
