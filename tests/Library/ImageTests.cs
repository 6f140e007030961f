/*
 * Tests the image helpers and bitmap extensions on bitmaps built by Halves. It covers data URLs
 * and MIME detection, QR-code output, content validation by counting colour changes, transparency
 * removal, scaling, raw pixel copying, and the regex string extensions. Images are passed between
 * the helpers as PNG or JPEG bytes or as data URLs.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using Torbenix.RenmeVia.Utils.Graphics;
using Xunit;

namespace Torbenix.Tests.Library
{
    public class ImageTests
    {
        /// <summary>
        /// Columns with x &lt; width / 2 take the left colour. With an odd width the right colour
        /// gets the extra column: for width 3, column 0 is left and columns 1 and 2 are right.
        /// </summary>
        private static Bitmap Halves(int width, int height, Color left, Color right)
        {
            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            for (int x = 0; x < width; x++)
                for (int y = 0; y < height; y++)
                    bitmap.SetPixel(x, y, x < width / 2 ? left : right);
            return bitmap;
        }

        [Fact]
        public void DataUrlsAndMimeTypes()
        {
            byte[] png = Halves(4, 3, Color.Red, Color.Blue).ToByteArray(ImageFormat.Png);
            string dataUrl = ImageHelper.GetDataUrlFromByteArray(png);
            Assert.StartsWith("data:image/png;base64,", dataUrl);
            Assert.Equal("image/png", ImageHelper.GetMimeTypeFromDataUrl(dataUrl));
            // The JPEG is recognised from its bytes alone, with no file name or declared type.
            Assert.Equal("image/jpeg", ImageHelper.GetMimeType(Halves(4, 3, Color.Red, Color.Blue).ToByteArray(ImageFormat.Jpeg)));
            using (var image = (Bitmap)ImageHelper.GetImageFromDataUrl(dataUrl))
            {
                Assert.Equal(new Size(4, 3), image.Size);
                // Width 4 splits at column 2, so column 3 is blue, and the lossless PNG keeps it
                // exact.
                Assert.Equal(Color.Blue.ToArgb(), image.GetPixel(3, 0).ToArgb());
            }
            // A data URL whose payload is empty gives null.
            Assert.Null(ImageHelper.GetBase64StringFromDataUrl("data:image/png;base64,"));
        }

        [Fact]
        public void QrCodeIsAPngDataUrl()
        {
            string dataUrl = ImageHelper.CreateQRCode("https://example.org/doc/42");
            Assert.StartsWith("data:image/png;base64,", dataUrl);
            using (var image = (Bitmap)ImageHelper.GetImageFromDataUrl(dataUrl))
            {
                // The QR image comes back square.
                Assert.Equal(image.Width, image.Height);
                Assert.Equal(Color.Black.ToArgb(), image.GetPixel(5 * 4 + 1, 5 * 4 + 1).ToArgb());
            }
        }

        [Fact]
        public void BitmapContentNeedsMoreColourChangesThanTheThreshold()
        {
            // All white gives 0 changes, and 0 does not exceed the threshold 0, so the result is
            // false.
            Assert.False(ImageHelper.ValidateBitmapContent(Halves(4, 4, Color.White, Color.White), 0, out uint changes));
            Assert.Equal(0u, changes);
            // One change does not exceed the threshold 1, so the result is false.
            Assert.False(ImageHelper.ValidateBitmapContent(Halves(4, 4, Color.White, Color.Black), 1, out changes));
            Assert.Equal(1u, changes);
            // With black on the left the same split counts 2 changes, which is more than 1, so the
            // result is true.
            Assert.True(ImageHelper.ValidateBitmapContent(Halves(4, 4, Color.Black, Color.White), 1, out changes));
            Assert.Equal(2u, changes);
        }

        [Fact]
        public void TransparencyBecomesWhite()
        {
            using (var image = (Bitmap)ImageHelper.RemoveTransparency(Halves(2, 2, Color.Transparent, Color.Red)))
            {
                // The transparent left pixel comes out white and the opaque red pixel is
                // unchanged.
                Assert.Equal(Color.White.ToArgb(), image.GetPixel(0, 0).ToArgb());
                Assert.Equal(Color.Red.ToArgb(), image.GetPixel(1, 0).ToArgb());
            }
        }

        [Fact]
        public void ImageExtensionsScaleAndCopyPixels()
        {
            // A 200 x 100 image filled into 100 x 100 still shows red on the left and blue on the
            // right.
            using (var filled = (Bitmap)Halves(200, 100, Color.Red, Color.Blue).ScaleToFill(100, 100))
            {
                Assert.Equal(new Size(100, 100), filled.Size);
                Assert.Equal(Color.Red.ToArgb(), filled.GetPixel(20, 50).ToArgb());
                Assert.Equal(Color.Blue.ToArgb(), filled.GetPixel(80, 50).ToArgb());
            }
            // smaller than the target and not enlarged: kept whole in place
            using (var small = (Bitmap)Halves(50, 20, Color.Red, Color.Blue).ScaleToFill(100, 100))
            {
                Assert.Equal(new Size(50, 20), small.Size);
                Assert.Equal(Color.Red.ToArgb(), small.GetPixel(5, 10).ToArgb());
                Assert.Equal(Color.Blue.ToArgb(), small.GetPixel(45, 10).ToArgb());
            }
            // A 2:1 image fitted into 100 x 100 keeps its ratio: 400 x 200 becomes 100 x 50.
            using (var fitted = Halves(400, 200, Color.Red, Color.Blue).ScaleToFit(100, 100))
                Assert.Equal(new Size(100, 50), fitted.Size);

            var source = Halves(3, 2, Color.Green, Color.Yellow);
            var copy = new Bitmap(3, 2, PixelFormat.Format32bppArgb);
            // Raw pixel bytes are copied between bitmaps of the same size and format; pixel (2, 1)
            // lies in the right part of a 3-wide image, so it reads yellow.
            copy.SetPixelBytes(source.GetPixelBytes());
            Assert.Equal(Color.Yellow.ToArgb(), copy.GetPixel(2, 1).ToArgb());
        }

        [Fact]
        public void RegexUtilMatchesKeysAndPhoneNumbers()
        {
            // MatchKey returns the first capture group; "Order" matches the pattern "order", so
            // case is ignored.
            Assert.Equal("1234", "Order 1234 shipped".MatchKey(@"order (\d+)"));
            Assert.Null("Invoice".MatchKey(@"order (\d+)"));
            // A number with a leading "+" and spaces, parentheses, a slash and dots passes; the
            // dashed number and the short digit groups do not.
            Assert.True("+43 (1) 234/56.78".IsPlausiblePhoneNumber());
            Assert.False("0664-1234567".IsPlausiblePhoneNumber());
            Assert.False("12 34 5".IsPlausiblePhoneNumber());
        }
    }
}
