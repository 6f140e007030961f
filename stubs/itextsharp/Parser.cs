// Stand-in for iText 5's content parser (iTextSharp.text.pdf.parser) and System.util.RectangleJ, as far as the
// library and its helpers call them. Text and image positions come from PdfPig (a page's words and images, in
// PDF user space), images' samples from iTextSharp.LGPLv2.Core's stream decoding.
extern alias lgpl;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.util;
using UglyToad.PdfPig.Content;
using L = lgpl::iTextSharp.text.pdf;

namespace System.util
{
    public class RectangleJ
    {
        public RectangleJ(float x, float y, float width, float height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public float X { get; set; }

        public float Y { get; set; }

        public float Width { get; set; }

        public float Height { get; set; }
    }
}

namespace iTextSharp.text.pdf.parser
{
    public interface IRenderListener
    {
        void BeginTextBlock();

        void RenderText(TextRenderInfo renderInfo);

        void EndTextBlock();

        void RenderImage(ImageRenderInfo renderInfo);
    }

    public class Vector
    {
        public const int I1 = 0;
        public const int I2 = 1;

        private readonly float[] values;

        internal Vector(float x, float y)
        {
            values = new[] { x, y, 1f };
        }

        public float this[int index] => values[index];
    }

    public class LineSegment
    {
        private readonly float x1, y1, x2, y2;

        internal LineSegment(float x1, float y1, float x2, float y2)
        {
            this.x1 = x1;
            this.y1 = y1;
            this.x2 = x2;
            this.y2 = y2;
        }

        public Vector GetStartPoint() => new Vector(x1, y1);

        public Vector GetEndPoint() => new Vector(x2, y2);

        public RectangleJ GetBoundingRectange() => new RectangleJ(Math.Min(x1, x2), Math.Min(y1, y2), Math.Abs(x2 - x1), Math.Abs(y2 - y1));
    }

    /// <summary>One word of a page's text (or one of its letters), with its box and baseline in user space.</summary>
    public class TextRenderInfo
    {
        private readonly string text;
        private readonly UglyToad.PdfPig.Core.PdfRectangle box;
        private readonly UglyToad.PdfPig.Core.PdfPoint baselineStart, baselineEnd;
        private readonly System.Collections.Generic.IReadOnlyList<Letter> letters;

        internal TextRenderInfo(Word word)
            : this(word.Text, word.BoundingBox, word.Letters[0].StartBaseLine, word.Letters[word.Letters.Count - 1].EndBaseLine, word.Letters)
        {
        }

        private TextRenderInfo(string text, UglyToad.PdfPig.Core.PdfRectangle box, UglyToad.PdfPig.Core.PdfPoint baselineStart,
            UglyToad.PdfPig.Core.PdfPoint baselineEnd, System.Collections.Generic.IReadOnlyList<Letter> letters)
        {
            this.text = text;
            this.box = box;
            this.baselineStart = baselineStart;
            this.baselineEnd = baselineEnd;
            this.letters = letters;
        }

        public string GetText() => text;

        /// <summary>
        /// These lines sit at the top and bottom of the word's glyph box, while iText places them
        /// at the font's ascent and descent measured from the baseline.
        /// </summary>
        public LineSegment GetAscentLine() => Line((float)box.Top);

        public LineSegment GetDescentLine() => Line((float)box.Bottom);

        public LineSegment GetBaseline() => new LineSegment((float)baselineStart.X, (float)baselineStart.Y, (float)baselineEnd.X, (float)baselineEnd.Y);

        public System.Collections.Generic.List<TextRenderInfo> GetCharacterRenderInfos() =>
            letters.Select(l => new TextRenderInfo(l.Value, l.GlyphRectangle, l.StartBaseLine, l.EndBaseLine, new[] { l })).ToList();

        private LineSegment Line(float y) => new LineSegment((float)box.Left, y, (float)box.Right, y);
    }

    public class Matrix
    {
        public const int I11 = 0;
        public const int I22 = 4;
        public const int I31 = 6;
        public const int I32 = 7;

        private readonly float[] values;

        internal Matrix(float a, float b, float c, float d, float e, float f)
        {
            values = new[] { a, b, 0f, c, d, 0f, e, f, 1f };
        }

        public float this[int index] => values[index];
    }

    /// <summary>One image drawn on a page; its matrix maps the unit square onto the box the image covers.</summary>
    public class ImageRenderInfo
    {
        private readonly IPdfImage image;

        internal ImageRenderInfo(IPdfImage image)
        {
            this.image = image;
        }

        // PdfPig gives the image's box as drawn, turned with the image; the matrix spans its corners.
        public Matrix GetImageCTM()
        {
            UglyToad.PdfPig.Core.PdfPoint[] corners = { image.Bounds.BottomLeft, image.Bounds.BottomRight, image.Bounds.TopLeft, image.Bounds.TopRight };
            float left = (float)corners.Min(p => p.X), bottom = (float)corners.Min(p => p.Y);
            // Unlike iText's real CTM, this matrix never holds rotation or skew, since b and c are
            // zero; it only spans the box the image covers.
            return new Matrix((float)corners.Max(p => p.X) - left, 0, 0, (float)corners.Max(p => p.Y) - bottom, left, bottom);
        }
    }

    public class PdfReaderContentParser
    {
        private readonly PdfReader reader;

        public PdfReaderContentParser(PdfReader reader)
        {
            this.reader = reader;
        }

        public E ProcessContent<E>(int pageNumber, E renderListener) where E : IRenderListener
        {
            Page page = reader.GetParsedPage(pageNumber);
            // iText calls BeginTextBlock and EndTextBlock around each BT/ET block and RenderText
            // for each shown string, with images reported in drawing order; this stub treats the
            // whole page as one text block, makes one call per PdfPig word, and reports images
            // only after that block ends.
            renderListener.BeginTextBlock();
            // PdfPig gives the words line by line; a render listener gets them in the order the content draws them.
            var letterIndex = new System.Collections.Generic.Dictionary<Letter, int>();
            for (int i = 0; i < page.Letters.Count; i++)
            {
                letterIndex[page.Letters[i]] = i;
            }

            foreach (Word word in page.GetWords().OrderBy(w => letterIndex.TryGetValue(w.Letters[0], out int i) ? i : int.MaxValue))
            {
                renderListener.RenderText(new TextRenderInfo(word));
            }

            renderListener.EndTextBlock();
            foreach (IPdfImage image in page.GetImages())
            {
                renderListener.RenderImage(new ImageRenderInfo(image));
            }

            return renderListener;
        }
    }

    public static class PdfTextExtractor
    {
        /// <summary>
        /// For this call iText defaults to LocationTextExtractionStrategy, which orders and spaces
        /// text by position, so PdfPig's content-order extractor can give a different string.
        /// </summary>
        public static string GetTextFromPage(PdfReader reader, int pageNumber) =>
            UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor.ContentOrderTextExtractor.GetText(reader.GetParsedPage(pageNumber));
    }

    /// <summary>An image XObject, given as a JPEG (as stored) or as a PNG made from its samples.</summary>
    public class PdfImageObject
    {
        private readonly byte[] imageBytes;

        public PdfImageObject(PRStream stream)
        {
            imageBytes = Encode(stream.S);
        }

        public byte[] GetImageAsBytes() => imageBytes;

        public System.Drawing.Image GetDrawingImage() => System.Drawing.Image.FromStream(new MemoryStream(imageBytes));

        private static byte[] Encode(L.PrStream stream)
        {
            L.PdfObject filter = L.PdfReader.GetPdfObject(stream.Get(L.PdfName.Filter));
            if (L.PdfName.Dctdecode.Equals(filter))
            {
                return L.PdfReader.GetStreamBytesRaw(stream);
            }

            // Every image not stored with DCTDecode comes back here as a PNG built from its
            // decoded samples, whereas iText passes JPX and JBIG2 data through as stored and wraps
            // CCITT data as TIFF.
            int width = stream.GetAsNumber(L.PdfName.Width).IntValue, height = stream.GetAsNumber(L.PdfName.Height).IntValue;
            int bits = stream.GetAsNumber(L.PdfName.Bitspercomponent)?.IntValue ?? 8;
            byte[] samples = L.PdfReader.GetStreamBytes(stream);

            // Colour space: a device or CIE based space, an ICC based one (by its number of components) or an indexed one.
            L.PdfObject space = L.PdfReader.GetPdfObject(stream.Get(L.PdfName.Colorspace));
            L.PdfName kind = space as L.PdfName ?? (space as L.PdfArray)?.GetAsName(0);
            byte[] palette = null;
            int components = L.PdfName.Devicergb.Equals(kind) || L.PdfName.Calrgb.Equals(kind) ? 3 : 1;
            if (L.PdfName.Iccbased.Equals(kind))
            {
                components = ((L.PdfDictionary)L.PdfReader.GetPdfObject(((L.PdfArray)space)[1])).GetAsNumber(L.PdfName.N).IntValue;
            }
            else if (L.PdfName.Indexed.Equals(kind))
            {
                L.PdfObject lookup = L.PdfReader.GetPdfObject(((L.PdfArray)space)[3]);
                palette = lookup is L.PrStream table ? L.PdfReader.GetStreamBytes(table) : ((L.PdfString)lookup).GetBytes();
            }

            int stride = (width * components * bits + 7) / 8;
            byte[] argb = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int o = (y * width + x) * 4;
                    for (int c = 0; c < 3; c++)
                    {
                        int value = Sample(samples, y * stride, x * components + (components == 3 ? c : 0), bits);
                        argb[o + 2 - c] = palette != null ? palette[value * 3 + c] : (byte)(value * 255 / ((1 << bits) - 1)); // B, G, R order
                    }

                    argb[o + 3] = 255;
                }
            }

            using (Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            using (MemoryStream png = new MemoryStream())
            {
                BitmapData data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(argb, y * width * 4, data.Scan0 + y * data.Stride, width * 4);
                }

                bitmap.UnlockBits(data);
                bitmap.Save(png, ImageFormat.Png);
                return png.ToArray();
            }
        }

        // The index-th sample of a row; samples under 8 bits are packed from the high bit on.
        private static int Sample(byte[] samples, int rowStart, int index, int bits) =>
            bits == 8 ? samples[rowStart + index] : (samples[rowStart + index * bits / 8] >> (8 - bits - index * bits % 8)) & ((1 << bits) - 1);
    }
}
