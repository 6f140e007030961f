using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using iTextSharp.text.pdf;
using Torbenix.RenmeVia.Utils.Pdf.Models.Embedding;
using Torbenix.RenmeVia.Utils.Pdf.Models.Embedding.DataFields;
using Torbenix.RenmeVia.Utils.Pdf.Models.Parsing;
using Torbenix.Tests.Pdf;
using Rectangle = iTextSharp.text.Rectangle;

namespace Torbenix.Tests.Embed
{
    /// <summary>Forms, captured data and certificates for the embedding tests (A4 pages, 595 x 842 points).</summary>
    internal static class EmbeddingData
    {
        public static readonly SizeF A4 = new SizeF(595, 842);
        public static readonly PointF SignaturePosition = new PointF(100, 700);

        /// <summary>The pushbutton name CreateAcroFieldsFromPlaceholders gives the signature "Kunde" at SignaturePosition on page 1.</summary>
        public static string SignatureFieldName => Placeholder.ComputeUniqueIdentifier(SignaturePosition, 1, "Kunde");

        /// <summary>Pdfs.Form (text field "name", checkbox "agree") plus a text field "date" and the signature's pushbutton at (100,50)-(300,130).</summary>
        public static byte[] Form()
        {
            using (var reader = new PdfReader(Pdfs.Form()))
            using (var ms = new MemoryStream())
            using (var stamper = new PdfStamper(reader, ms))
            {
                var date = new iTextSharp.text.pdf.TextField(stamper.Writer, new Rectangle(50, 500, 250, 520), "date")
                    { Font = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, false), FontSize = 10 };
                stamper.AddAnnotation(date.GetTextField(), 1);
                var button = new PushbuttonField(stamper.Writer, new Rectangle(100, 50, 300, 130), SignatureFieldName);
                stamper.AddAnnotation(button.Field, 1);
                stamper.Close();
                return ms.ToArray();
            }
        }

        /// <summary>A PNG data URL of a white image with a black zigzag line (enough colour changes for a signature), or a blank one.</summary>
        public static string SignatureImage(bool blank = false)
        {
            using (var bitmap = new Bitmap(200, 80))
            using (var g = Graphics.FromImage(bitmap))
            using (var ms = new MemoryStream())
            {
                g.Clear(Color.White);
                if (!blank)
                {
                    var points = new List<Point>();
                    for (int x = 5; x < 195; x += 10)
                    {
                        points.Add(new Point(x, x % 20 == 5 ? 10 : 70));
                    }

                    g.DrawLines(new Pen(Color.Black, 3), points.ToArray());
                }

                bitmap.Save(ms, ImageFormat.Png);
                return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>The signature "Kunde" in the pushbutton's box (top-left origin), with two strokes captured on a 400 x 160 pad.</summary>
        public static Signature Signature(string image = null) => new Signature
        {
            Guid = "6f9619ff-8b86-d011-b42d-00c04fc964ff",
            Label = "Kunde",
            Identifier = "customer",
            PageNumber = 1,
            PageSize = A4,
            Geometry = new RectangleF(100, 712, 200, 80),
            PlaceholderPosition = SignaturePosition,
            Image = image ?? SignatureImage(),
            SignatureDevice = "Wacom STU-530",
            SignatureFieldMaxX = 400,
            SignatureFieldMaxY = 160,
            Strokes = new List<OriginalSignatureStroke>
            {
                new OriginalSignatureStroke { XValues = new List<float> { 40, 200, 360 }, YValues = new List<float> { 20, 140, 20 }, TValues = new List<float> { 0, 10, 20 }, ZValues = new List<float> { 0.5f, 0.75f, 1 } },
                new OriginalSignatureStroke { XValues = new List<float> { 80, 320 }, YValues = new List<float> { 80, 80 }, TValues = new List<float> { 30, 40 }, ZValues = new List<float> { 0.25f, 0.5f } }
            }
        };
    }
}
