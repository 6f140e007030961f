/*
 * Checks image handling in General and in the reader and PdfObject extensions. This covers
 * building A4 PDFs from bitmaps or PNG bytes, rendering pages to bitmaps or PNG bytes at given
 * resolutions, and recovering signature appearance images with their transparency. It also covers
 * walking nested dictionaries by slash-separated paths and finding empty page regions. Results are
 * checked through sizes, pixel colours sampled at known points and a raw count of image objects in
 * the file. IsRed accepts a band of colours rather than exact red, so resampled pixels still
 * count.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using iTextSharp.text.pdf;
using Torbenix.RenmeVia.Utils.Pdf;
using Torbenix.RenmeVia.Utils.Pdf.Models.General;
using Xunit;

namespace Torbenix.Tests.Pdf
{
    /// <summary>The image jobs of Pdf.General and ItextExtensions: PDFs from images, page images, signature images, free space.</summary>
    public class PdfImageTests
    {
        // Images drawn, not counting the soft masks of images with transparency.
        private static int ImageCount(byte[] pdf)
        {
            // ISO-8859-1 maps each byte to one char, so the raw bytes can be searched as text;
            // only dictionary text stored uncompressed in the file is matched.
            string raw = System.Text.Encoding.GetEncoding("ISO-8859-1").GetString(pdf);
            // A soft mask is itself an image XObject and its parent refers to it through "/SMask
            // ", so subtracting those references leaves only the drawn images.
            return Regex.Matches(raw, "/Subtype/Image").Count - Regex.Matches(raw, "/SMask ").Count;
        }

        private static bool IsRed(Color c) => c.R > 200 && c.G < 80 && c.B < 80;

        [Fact]
        public void CreatePdfWithImageAndSignaturePutsBothImagesOnOneA4Page()
        {
            using (var image = new Bitmap(new MemoryStream(Pdfs.Png(40, 30, Color.Red))))
            using (var signature = new Bitmap(60, 20)) // made in memory: 0 dpi under Mono
            {
                byte[] pdf = General.CreatePdfWithImageAndSignature(image, signature);

                // The image and the signature share one portrait A4 page.
                Assert.Equal(1, General.GetNumberOfPages(pdf));
                Assert.Equal(new SizeF(595, 842), General.GetPageSize(pdf, 1));
                Assert.Equal(2, ImageCount(pdf));
            }
        }

        [Fact]
        public void CreatePdfA4PutsEachImageOnItsOwnPage()
        {
            // With true, every page is landscape A4, 842x595, even for the 10x30 image that is
            // taller than it is wide.
            byte[] pdf = General.CreatePdfA4(new[] { Pdfs.Png(40, 30, Color.Red), Pdfs.Png(10, 30, Color.Blue) }, true);

            Assert.Equal(2, General.GetNumberOfPages(pdf));
            Assert.Equal(new SizeF(842, 595), General.GetPageSize(pdf, 2));
            Assert.Equal(2, ImageCount(pdf));
        }

        [Fact]
        public void PageImagesShowThePage()
        {
            // A red image filling the page inside 20 point margins.
            byte[] pdf = General.CreatePdfA4(new[] { Pdfs.Png(30, 40, Color.Red) });

            // The expected size matches 595 points at 10 dpi (83 pixels wide) and 842 points at 20
            // dpi (234 high); (41, 117) is the centre, inside the red image, and (0, 0) lies in
            // the margin.
            using (var image = (Bitmap)General.CreatePageImage(pdf, 1, 10, 20))
            {
                Assert.Equal(new Size(83, 234), image.Size);
                Assert.True(IsRed(image.GetPixel(41, 117)));
                Assert.False(IsRed(image.GetPixel(0, 0)));
            }

            // A 30x30 target gives a 30 pixel high image whose width is not fixed here, so the red
            // check samples the horizontal centre near the top.
            using (var image = new Bitmap(new MemoryStream(General.CreatePageImageAsByteArray(pdf, 1, new Size(30, 30), 20))))
            {
                Assert.Equal(30, image.Height);
                Assert.True(IsRed(image.GetPixel(image.Width / 2, 8)));
            }

            // Without a target size, 10 dpi renders the A4 page as 83 by 117 pixels.
            using (var image = new Bitmap(new MemoryStream(General.CreatePageImageAsByteArray(pdf, 1, null, 10))))
            {
                Assert.Equal(new Size(83, 117), image.Size);
            }

            // The image page is page 2 of a merged document, so GetPageImage must pick the page by
            // number; (41, 58) is about its centre.
            using (var reader = new PdfReader(General.MergePdfs(Pdfs.Text("one"), pdf)))
            using (var image = (Bitmap)reader.GetPageImage(2, 10))
            {
                Assert.Equal(new Size(83, 117), image.Size);
                Assert.True(IsRed(image.GetPixel(41, 58)));
            }

            // a landscape page turned a quarter clockwise: its red lower left corner shows at the top left
            byte[] rotated = Pdfs.Raw("<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 400 300] /Rotate 90 /Contents 4 0 R >>", Pdfs.Stream("", "1 0 0 rg 0 0 100 100 re f"));
            // At 72 dpi one point is one pixel: the 400x300 media box turned by /Rotate 90 renders
            // 300 wide and 400 high, and the red 100 point square at the page origin must end up
            // at the top left, not the bottom left.
            using (var reader = new PdfReader(rotated))
            using (var image = (Bitmap)reader.GetPageImage(1, 72))
            {
                Assert.Equal(new Size(300, 400), image.Size);
                Assert.True(IsRed(image.GetPixel(20, 20)));
                Assert.False(IsRed(image.GetPixel(20, 380)));
            }
        }

        [Fact]
        public void GetSignatureImageAsPngGivesTheAppearanceImage()
        {
            byte[] pdf = Pdfs.SignatureWithImage();

            // One corner colour is made transparent (the lower left one, under Mono the upper left one); the rest stays.
            using (var png = new Bitmap(new MemoryStream(General.GetSignatureImageAsPng(pdf, "Signature1", Color.Empty))))
            {
                Assert.Equal(new Size(2, 2), png.Size);
                Assert.Equal(Color.Lime.ToArgb(), png.GetPixel(1, 0).ToArgb());
                Assert.Equal(Color.White.ToArgb(), png.GetPixel(1, 1).ToArgb());
                Assert.Contains(new[] { png.GetPixel(0, 0), png.GetPixel(0, 1) }, c => c.A == 0);
            }

            // A real colour as the third argument fills the transparent corner with it, here
            // yellow, while the other pixels keep their colours.
            using (var png = new Bitmap(new MemoryStream(General.GetSignatureImageAsPng(pdf, "Signature1", Color.Yellow))))
            {
                Assert.Contains(new[] { png.GetPixel(0, 0), png.GetPixel(0, 1) }, c => c.ToArgb() == Color.Yellow.ToArgb());
                Assert.Equal(Color.Lime.ToArgb(), png.GetPixel(1, 0).ToArgb());
            }

            // An unknown field name gives null rather than an exception.
            Assert.Null(General.GetSignatureImageAsPng(pdf, "Missing", Color.Empty));
        }

        [Fact]
        public void ExtractAllSignatureImagesGivesPageTopDownPositionAndMaskedImage()
        {
            SignatureImage image = General.ExtractAllSignatureImages(Pdfs.SignatureWithImage()).Single();

            Assert.Equal(1, image.PageNumber);
            // The bitmap keeps the soft mask, so the green pixel carries alpha 128.
            Assert.Equal(new PointF(20, 170), image.LowerLeftCornerPositionPoints);
            Assert.Equal(Color.FromArgb(128, 0, 255, 0).ToArgb(), image.Bitmap.GetPixel(1, 0).ToArgb());
            // A PDF without signatures gives an empty result.
            Assert.Empty(General.ExtractAllSignatureImages(Pdfs.Text("no signature")));
        }

        [Fact]
        public void ItextExtensionsWalkPathsAndApplyTheSoftMask()
        {
            using (var reader = new PdfReader(Pdfs.SignatureWithImage()))
            {
                PdfDictionary widget = reader.GetPageN(1).GetAsArray(PdfName.ANNOTS).GetAsDict(0);
                // A path segment naming a missing key yields null instead of throwing.
                Assert.Null(widget.Get("AP/N/Resources/XObject/Missing/Resources"));

                // The path descends through the appearance's nested form XObjects to the image,
                // and ToBitmap applies its soft mask, so each pixel gets its own alpha: 0 on red,
                // 128 on green, and 255 on blue and white.
                PdfObject img = widget.Get("AP/N/Resources/XObject/FRM/Resources/XObject/n2/Resources/XObject/img1");
                Bitmap bitmap = img.ToBitmap();
                Assert.Equal(new[] { Color.FromArgb(0, 255, 0, 0), Color.FromArgb(128, 0, 255, 0), Color.FromArgb(255, 0, 0, 255), Color.FromArgb(255, 255, 255, 255) }.Select(c => c.ToArgb()),
                    new[] { bitmap.GetPixel(0, 0), bitmap.GetPixel(1, 0), bitmap.GetPixel(0, 1), bitmap.GetPixel(1, 1) }.Select(c => c.ToArgb()));
            }
        }

        [Fact]
        public void FindEmptySpacesLeavesOutTextAndImages()
        {
            // Text at (50, 750) on the first page; the image page has a red image inside 20 point margins.
            List<RectangleF> textPage = General.FindEmptySpaces(Pdfs.Text("Some text here"), 1, 100, 100);
            Assert.NotEmpty(textPage);
            // No rectangle may cover a point just past the text's start, while the blank areas
            // below and right of it must each fit in one rectangle, so returned rectangles can
            // overlap.
            Assert.DoesNotContain(textPage, r => r.Contains(60, 755));
            Assert.Contains(textPage, r => r.Contains(new RectangleF(0, 0, 595, 740)));
            Assert.Contains(textPage, r => r.Contains(new RectangleF(200, 0, 395, 842)));

            List<RectangleF> imagePage = General.FindEmptySpaces(General.CreatePdfA4(new[] { Pdfs.Png(30, 40, Color.Red) }), 1, 10, 10);
            // The 30x40 image lies rotated across the top of the page: (20, 406) to (575, 822).
            Assert.DoesNotContain(imagePage, r => r.IntersectsWith(new RectangleF(30, 420, 500, 390)));
            // The lower part of the page, below the image, must be available in one piece.
            Assert.Contains(imagePage, r => r.Contains(new RectangleF(0, 0, 595, 400)));
        }
    }
}
