/*
 * Converts between data URLs of the form "data:<type>;base64,<payload>", raw bytes and
 * System.Drawing images, and also builds PNG QR codes as data URLs, counts colour changes in a
 * bitmap and flattens transparency onto white. Data URL input is split on commas, the payload is
 * base64-decoded, and the bytes are handed to Image.FromStream. The MIME type for an outgoing data
 * URL is found by decoding the bytes and matching the image format against the installed GDI+
 * decoders.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using QRCoder;

namespace Torbenix.RenmeVia.Utils.Graphics
{
    public static class ImageHelper
    {
        public static Image GetImageFromDataUrl(string imageDataUrl)
        {
            // A URL with no payload makes GetBase64StringFromDataUrl return null, so the base64
            // decode throws ArgumentNullException rather than this returning null.
            return GetImageFromByteArray(GetByteArrayFromDataUrl(imageDataUrl));
        }

        public static Image GetImageFromByteArray(byte[] imageBytes)
        {
            // The stream is left open because GDI+ needs the source stream to stay open for the
            // lifetime of the returned image.
            return Image.FromStream(new MemoryStream(imageBytes));
        }

        public static string GetBase64StringFromDataUrl(string dataUrl)
        {
            // The split is on every comma but only element 1 is returned, e.g.
            // "data:image/png;base64,iVBO" gives "iVBO"; no comma or an empty payload gives null.
            var dataParts = dataUrl.Split(',');

            if (dataParts.Length < 2 || dataParts[1].Length == 0)
                return null;

            return dataParts[1];
        }

        public static byte[] GetByteArrayFromDataUrl(string dataUrl)
        {
            string base64String = GetBase64StringFromDataUrl(dataUrl);

            return Convert.FromBase64String(base64String);
        }

        public static string GetDataUrlFromByteArray(string contentType, byte[] binaryData)
        {
            if (binaryData == null)
                return null;

            // For example ("image/png", {1,2,3}) produces "data:image/png;base64,AQID".
            return "data:" + contentType + ";" + "base64," + Convert.ToBase64String(binaryData);
        }

        public static string GetDataUrlFromByteArray(byte[] binaryData)
        {
            if (binaryData == null)
                return null;

            // The content type here comes from decoding the bytes, and falls back to
            // "image/unknown" when no decoder's format matches.
            return GetDataUrlFromByteArray(GetMimeType(binaryData), binaryData);
        }

        public static string GetMimeType(byte[] imageBinary)
        {
            var mimeType = "image/unknown";
            using (var stream = new MemoryStream(imageBinary))
            {
                ImageCodecInfo[] decoders = ImageCodecInfo.GetImageDecoders();
                // The decoded image's RawFormat GUID is compared with each decoder's FormatID, and
                // a match overwrites the default; bytes that are not an image make
                // Image.FromStream throw.
                foreach (ImageCodecInfo decoder in decoders)
                    if (decoder.FormatID == Image.FromStream(stream).RawFormat.Guid)
                        mimeType = decoder.MimeType;
            }

            return mimeType;
        }

        public static string GetMimeTypeFromDataUrl(string dataUrl)
        {
            var dataParts = dataUrl.Split(',');

            if (dataParts.Length < 2 || dataParts[1].Length == 0)
                return null;

            string header = dataParts[0];

            // For the header "data:image/png;base64", the index is 4 and the end is 14, so
            // Substring(5, 9) gives "image/png"; with no ';' it runs to the end of the header, and
            // with no ':' or ':' at position 0 it returns null.
            var index = header.IndexOf(":");
            var end = header.IndexOf(";", index + 1);
            return index <= 0 ? null : header.Substring(index + 1, (end < 0 ? header.Length : end) - index - 1);
        }

        public static string CreateQRCode(string plainText)
        {
            using var qrGenerator = new QRCodeGenerator();
            using QRCodeData qrCodeData = qrGenerator.CreateQrCode(plainText, QRCodeGenerator.ECCLevel.Q);

            // The enum name lowercased yields the "png" in the prefix, so the result is
            // "data:image/png;base64,<payload>"; GetGraphic(5) draws 5 pixels per QR module, and
            // ECC level Q is used.
            const Base64QRCode.ImageType imageType = Base64QRCode.ImageType.Png;
            using var qrCode = new Base64QRCode(qrCodeData);
            string qrCodeImageAsBase64 = qrCode.GetGraphic(5);
            var dataUrlPrefix = "data:image/" + imageType.ToString().ToLower() + ";base64,";

            return dataUrlPrefix + qrCodeImageAsBase64;
        }

        /// <summary>
        /// Scans column by column and counts each pixel whose ARGB differs from the previous one,
        /// starting from white and carrying across columns. It stops as soon as the count exceeds
        /// the threshold and returns true, so a true result leaves the count at threshold+1; for
        /// example, with threshold 2 the third change returns true with 3. An all-white bitmap
        /// gives 0 and false.
        /// </summary>
        public static bool ValidateBitmapContent(Bitmap imageBitmap, uint colorChangesCountThreshold,
            out uint colorChangesCount)
        {
            var isImageValid = false;

            Color currentPixelColor;
            Color previousPixelColor = Color.White;

            colorChangesCount = 0;
            for (var i = 0; i < imageBitmap.Width; ++i)
            {
                for (var j = 0; j < imageBitmap.Height; ++j)
                {
                    currentPixelColor = imageBitmap.GetPixel(i, j);
                    if (currentPixelColor.ToArgb() == previousPixelColor.ToArgb()) continue;

                    previousPixelColor = currentPixelColor;
                    if (++colorChangesCount <= colorChangesCountThreshold) continue;

                    isImageValid = true;
                    break;
                }

                if (isImageValid)
                    break;
            }

            return isImageValid;
        }


        /// <summary>
        /// The image is drawn over a same-size bitmap cleared to white, so transparent areas become
        /// white; the caller owns and must dispose the returned bitmap.
        /// </summary>
        public static Image RemoveTransparency(Image image)
        {
            using var originalBitmap = new Bitmap(image);
            var newBitmap = new Bitmap(originalBitmap.Size.Width, originalBitmap.Size.Height);
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(newBitmap))
            {
                g.Clear(Color.White);
                g.DrawImage(originalBitmap, 0, 0);
            }

            return newBitmap;
        }
    }
}
