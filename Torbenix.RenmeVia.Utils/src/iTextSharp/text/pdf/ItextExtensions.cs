/*
 * Helpers for iTextSharp PDF objects: resolving slash-separated key paths through nested
 * dictionaries, turning an image stream into a 32-bit ARGB Bitmap with its soft mask merged in as
 * alpha, and rasterizing a single page. ToBitmap finds the mask with Get, converts it by calling
 * itself, and reads and writes raw pixels through GetPixelBytes and SetPixelBytes. GetPageImage
 * copies the page into an in-memory one-page PDF and passes those bytes on to be rendered.
 */
using System.Drawing;
using System.IO;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.parser;

namespace iTextSharp.text.pdf
{
    public static class ItextExtensions
    {
        public static PdfObject Get(this PdfObject obj, string key)
        {
            // Each segment is looked up in the previous result, so "A/B" fetches A and then B
            // inside it; every step before the last must be a dictionary for the cast to succeed.
            foreach (var k in key.Split('/'))
            {
                if (obj == null)
                    return null;

                obj = ((PdfDictionary)obj).GetDirectObject(new PdfName(k));
            }

            return obj;
        }

        public static Bitmap ToBitmap(this PdfObject po)
        {
            using (var ms = new MemoryStream(new PdfImageObject((PRStream) po).GetImageAsBytes()))
            using (var img = new Bitmap(ms))
            {
                // The clone is a 32bpp ARGB copy, so every pixel has an alpha byte that the mask
                // can fill.
                var bitmap = img.Clone(new System.Drawing.Rectangle(0, 0, img.Width, img.Height), System.Drawing.Imaging.PixelFormat.Format32bppArgb);

                var smask = po.Get("SMask");
                if (smask != null)
                {
                    using var mask = ToBitmap(smask);
                    var alphaBytes = mask.GetPixelBytes(System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    var rgbBytes = bitmap.GetPixelBytes(System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    for (var i = 0; i < rgbBytes.Length; i += 4)
                    {
                        // Pixels are stored in B, G, R, A byte order, so i + 3 is the alpha byte;
                        // the mask pixel's first byte is taken as its grey level.
                        rgbBytes[i + 3] = alphaBytes[i];
                    }

                    bitmap.SetPixelBytes(rgbBytes, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                }
                return bitmap;
            }
        }

        /// <summary>
        /// Renders a single page as an image by importing it into a new
        /// one-page PDF document and rasterizing that document.
        /// </summary>
        public static System.Drawing.Image GetPageImage(this PdfReader readerIn, int pageNumber, int dpi = 300)
        {
            using (var ms = new MemoryStream())
            using (var doc = new Document(readerIn.GetPageSizeWithRotation(pageNumber), 0, 0, 0, 0))
            using (var writer = PdfWriter.GetInstance(doc, ms))
            {
                doc.Open();

                // Imported page numbers are 1-based, matching the single page then rendered as
                // page 1. A rotated page is turned clockwise onto the new page of its shown size.
                var page = writer.GetImportedPage(readerIn, pageNumber);
                var size = readerIn.GetPageSize(pageNumber);
                switch (readerIn.GetPageRotation(pageNumber))
                {
                    case 90: writer.DirectContent.AddTemplate(page, 0, -1, 1, 0, 0, size.Width); break;
                    case 180: writer.DirectContent.AddTemplate(page, -1, 0, 0, -1, size.Width, size.Height); break;
                    case 270: writer.DirectContent.AddTemplate(page, 0, 1, -1, 0, size.Height, 0); break;
                    default: writer.DirectContent.AddTemplate(page, 0, 0); break;
                }
                doc.Close();

                // The copied page is the only page of the new document, so page 1 is rendered.
                return Torbenix.RenmeVia.Utils.Pdf.General.CreatePageImage(ms.ToArray(), 1, dpi);
            }
        }
    }
}
