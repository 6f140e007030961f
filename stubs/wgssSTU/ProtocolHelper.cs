// Stand-in for the ProtocolHelper class of the Wacom STU SDK (wgssSTU): turns an image file (BMP, PNG, ...) into
// the raw screen data that the stand-in pad (StandInPad.Write) shows.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace wgssSTU
{
    public class ProtocolHelper
    {
        /// <summary>
        /// Places the image in the box of bitmapWidth x bitmapHeight pixels at the offset on a white screen:
        /// Scale_Clip takes that box unscaled from the image, Scale_Fit scales the image into it keeping its aspect
        /// ratio (centred), Scale_Stretch fills it. The screen is flattened to 16 bit RGB 565 (color) or one bit a
        /// pixel (see StandInPad.Write). The last two arguments are not used.
        /// </summary>
        public object resizeAndFlatten(object imageData, uint xOffset, uint yOffset, uint bitmapWidth, uint bitmapHeight,
            ushort screenWidth, ushort screenHeight, bool color, Scale scale, byte unused, uint unusedFlags)
        {
            using (var stream = new MemoryStream((byte[])imageData))
            using (Image image = Image.FromStream(stream))
            using (var screen = new Bitmap(screenWidth, screenHeight, PixelFormat.Format24bppRgb))
            {
                using (Graphics g = Graphics.FromImage(screen))
                {
                    g.Clear(Color.White);
                    var box = new Rectangle((int)xOffset, (int)yOffset, (int)bitmapWidth, (int)bitmapHeight);
                    if (scale == Scale.Scale_Clip)
                    {
                        g.DrawImage(image, box, new Rectangle(0, 0, box.Width, box.Height), GraphicsUnit.Pixel);
                    }
                    else
                    {
                        var target = box;
                        if (scale == Scale.Scale_Fit)
                        {
                            float factor = Math.Min((float)box.Width / image.Width, (float)box.Height / image.Height);
                            target.Width = (int)Math.Round(image.Width * factor);
                            target.Height = (int)Math.Round(image.Height * factor);
                            target.X += (box.Width - target.Width) / 2;
                            target.Y += (box.Height - target.Height) / 2;
                        }
                        g.DrawImage(image, target, new Rectangle(0, 0, image.Width, image.Height), GraphicsUnit.Pixel);
                    }
                }
                return Flatten(screen, color);
            }
        }

        private static byte[] Flatten(Bitmap screen, bool color)
        {
            int width = screen.Width, height = screen.Height;
            BitmapData bits = screen.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            var row = new byte[width * 3];
            var result = new byte[color ? width * height * 2 : width * height / 8];
            for (int y = 0; y < height; y++)
            {
                Marshal.Copy(bits.Scan0 + y * bits.Stride, row, 0, row.Length);
                for (int x = 0; x < width; x++)
                {
                    int b = row[3 * x], g = row[3 * x + 1], r = row[3 * x + 2], i = y * width + x;
                    if (color)
                    {
                        int value = ((r >> 3) << 11) | ((g >> 2) << 5) | (b >> 3);
                        result[2 * i] = (byte)value;
                        result[2 * i + 1] = (byte)(value >> 8);
                    }
                    else if (r * 299 + g * 587 + b * 114 < 128000)
                    {
                        result[i / 8] |= (byte)(0x80 >> (i % 8));
                    }
                }
            }
            screen.UnlockBits(bits);
            return result;
        }
    }
}
