using System.Windows.Media.Imaging;

namespace System.Drawing
{
    public static class ImageExtensions
    {
        /// <summary>
        /// Converts image to byte array
        /// </summary>
        public static byte[] ToByteArray(this Image imageIn, Imaging.ImageFormat format)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                imageIn.Save(ms, format);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Converts the specified Image instance to a PNG encoded
        /// <see cref="System.Windows.Media.Imaging.BitmapImage"/> as used in WPF.
        /// </summary>
        /// <param name="imageIn">The <see cref="System.Drawing.Image"/> instance to convert.</param>
        /// <returns>The converted <see cref="System.Windows.Media.Imaging.BitmapImage"/> instance.</returns>
        public static BitmapImage ToBitmapImage(this Image imageIn)
        {
            return ToBitmapImage(imageIn, Imaging.ImageFormat.Png);
        }

        /// <summary>
        /// Converts the specified Image instance to a
        /// <see cref="System.Windows.Media.Imaging.BitmapImage"/> as used in WPF.
        /// </summary>
        /// <param name="imageIn">The <see cref="System.Drawing.Image"/> instance to convert.</param>
        /// <param name="format">The <see cref="System.Drawing.Imaging.ImageFormat"/> of the converted image.</param>
        /// <returns>The converted <see cref="System.Windows.Media.Imaging.BitmapImage"/> instance.</returns>
        public static BitmapImage ToBitmapImage(this Image imageIn, Imaging.ImageFormat format)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                imageIn.Save(ms, format);
                // The stream must be rewound after Save, otherwise BitmapImage would read from the
                // end and decode nothing.
                ms.Position = 0;

                var result = new BitmapImage();
                result.BeginInit();
                result.StreamSource = ms;
                // OnLoad decodes the whole stream during EndInit, which is what lets the
                // MemoryStream be disposed when the using block ends.
                result.CacheOption = BitmapCacheOption.OnLoad;
                result.EndInit();
                return result;
            }
        }

        public static Image ScaleToFill(this Image image, int width, int height, bool enlarge = false)
        {
            var imgWidth = image.Width;
            var imgHeight = image.Height;

            // prepare resize ratio and offset values
            float ratio;
            int offsetX = 0;
            int offsetY = 0;
            var hRatio = width / (float)imgWidth;
            var vRatio = height / (float)imgHeight;
            // The larger ratio covers the whole target; the overflowing axis gets a negative
            // offset so the image is centred and cropped, e.g. 200x100 into 100x100 gives ratio 1,
            // offsetX -50.
            if (vRatio > hRatio) // if we need to adjust horizontal offset
            {
                ratio = vRatio;
                offsetX = (int)Math.Round((width - imgWidth * ratio) / 2);
            }
            else // if we need to adjust vertical offset
            {
                ratio = hRatio;
                offsetY = (int)Math.Round((height - imgHeight * ratio) / 2);
            }

            // only scale down unless explicitly overridden; unscaled, only an axis longer than the
            // target is centred and cropped
            if (ratio > 1 && !enlarge)
            {
                ratio = 1;
                offsetX = Math.Min(0, (int)Math.Round((width - imgWidth) / 2f));
                offsetY = Math.Min(0, (int)Math.Round((height - imgHeight) / 2f));
            }

            // create resized canvas & copy the image at the right location
            var newWidth = (int)Math.Round(imgWidth * ratio);
            var newHeight = (int)Math.Round(imgHeight * ratio);
            // The canvas is capped at the requested size, so any part drawn beyond it by the
            // offset is cut away.
            var retVal = new Bitmap(
                 newWidth <= width ? newWidth : width,
                 newHeight < height ? newHeight : height,
                 Drawing.Imaging.PixelFormat.Format32bppArgb
            );
            using (var g = Graphics.FromImage(retVal))
            using (var attributes = new Drawing.Imaging.ImageAttributes())
            {
                // Mirrored wrapping keeps bicubic sampling at the edges from blending in
                // transparent pixels from outside the source.
                attributes.SetWrapMode(Drawing2D.WrapMode.TileFlipXY);
                g.InterpolationMode = Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(image, new Rectangle(offsetX, offsetY, newWidth, newHeight),
                    0, 0, imgWidth, imgHeight, GraphicsUnit.Pixel, attributes);
                return retVal;
            }
        }

        /// <summary>
        /// Resizes the image to the specified size while maintaining aspect ratio.
        /// Nothing will be cropped, but the image may not fill the requested space exactly.
        /// </summary>
        public static Image ScaleToFit(this Image image, int width, int height, bool enlarge = false)
        {
            var imgWidth = image.Width;
            var imgHeight = image.Height;

            // figure out ratio differences
            var hRatio = width / (float)imgWidth;
            var vRatio = height / (float)imgHeight;
            // The smaller ratio keeps both sides within the target; 400x200 into 100x100 gives
            // ratio 0.25 and a 100x50 result.
            var ratio = (vRatio < hRatio) ? vRatio : hRatio;

            // only scale down unless explicitly overridden
            if (ratio > 1 && !enlarge) ratio = 1;

            // create resized canvas & copy the image at the right location
            var newWidth = (int)Math.Round(imgWidth * ratio);
            var newHeight = (int)Math.Round(imgHeight * ratio);
            var retVal = new Bitmap(
                newWidth <= width ? newWidth : width,
                newHeight < height ? newHeight : height,
                Drawing.Imaging.PixelFormat.Format32bppArgb
            );
            using (var g = Graphics.FromImage(retVal))
            using (var attributes = new Drawing.Imaging.ImageAttributes())
            {
                attributes.SetWrapMode(Drawing2D.WrapMode.TileFlipXY);
                g.InterpolationMode = Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(image, new Rectangle(0, 0, newWidth, newHeight),
                    0, 0, imgWidth, imgHeight, GraphicsUnit.Pixel, attributes);
                return retVal;
            }
        }

        /// <summary>
        /// Retrieves the bytes (e.g. 32bit ARGB, 24bit BGR etc.) from a Bitmap
        /// </summary>
        public static byte[] GetPixelBytes(this Bitmap bitmapIn, Drawing.Imaging.PixelFormat format = Drawing.Imaging.PixelFormat.Format32bppArgb)
        {
            var bitmapData = bitmapIn.LockBits(
                new Rectangle(0, 0, bitmapIn.Width, bitmapIn.Height),
                Drawing.Imaging.ImageLockMode.ReadOnly,
                format);

            // Stride can be negative for bottom-up bitmaps, and it includes row padding, so the
            // buffer covers padding bytes too.
            var byteCount = Math.Abs(bitmapData.Stride) * bitmapIn.Height;
            var result = new byte[byteCount];
            Runtime.InteropServices.Marshal.Copy(
                bitmapData.Scan0,
                result,
                0,
                result.Length);
            // UnlockBits is not in a finally block, so an exception from Copy leaves the bitmap
            // locked.
            bitmapIn.UnlockBits(bitmapData);
            return result;
        }

        /// <summary>
        /// Overwrite the pixel bytes (e.g. 32bit ARGB, 24bit BGR} of a existing Bitmap
        /// instance (use <see cref="GetPixelBytes"/> to retrieve them)
        /// </summary>
        public static void SetPixelBytes(this Bitmap bitmapIn, byte[] pixelBytes, Drawing.Imaging.PixelFormat format = Drawing.Imaging.PixelFormat.Format32bppArgb)
        {
            var bitmapData = bitmapIn.LockBits(
                new Rectangle(0, 0, bitmapIn.Width, bitmapIn.Height),
                Drawing.Imaging.ImageLockMode.WriteOnly,
                format);

            // The array is copied as-is, so it must match this bitmap's stride and height for the
            // given format, as GetPixelBytes produces.
            Runtime.InteropServices.Marshal.Copy(
                pixelBytes,
                0,
                bitmapData.Scan0,
                pixelBytes.Length);
            bitmapIn.UnlockBits(bitmapData);
        }
    }
}
