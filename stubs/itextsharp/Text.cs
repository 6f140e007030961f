// Stand-in for iTextSharp 5's iTextSharp.text types (Document, Rectangle, Image, Font, ...) and its exceptions,
// as far as the library calls them. Each wraps its iTextSharp.LGPLv2.Core counterpart and hands the work on.
extern alias lgpl;
using System;
using System.IO;
using LT = lgpl::iTextSharp.text;

namespace iTextSharp.text
{
    public class Rectangle
    {
        internal readonly LT.Rectangle R;

        internal Rectangle(LT.Rectangle r)
        {
            R = r;
        }

        public Rectangle(float urx, float ury) : this(new LT.Rectangle(urx, ury))
        {
        }

        public Rectangle(float llx, float lly, float urx, float ury) : this(new LT.Rectangle(llx, lly, urx, ury))
        {
        }

        public Rectangle(float llx, float lly, float urx, float ury, int rotation) : this(Rotated(llx, lly, urx, ury, rotation))
        {
        }

        public float Left => R.Left;

        public float Bottom => R.Bottom;

        public float Top => R.Top;

        public float Width => R.Width;

        public float Height => R.Height;

        public int Rotation => R.Rotation;

        public Rectangle Rotate() => new Rectangle(R.Rotate());

        // LGPL's Rectangle takes its rotation only from Rotate(), which also swaps the sides: start from the
        // swapped box for an odd number of quarter turns, so the turns end on the given corners.
        private static LT.Rectangle Rotated(float llx, float lly, float urx, float ury, int rotation)
        {
            int turns = (rotation % 360 + 360) % 360 / 90;
            LT.Rectangle r = turns % 2 == 0 ? new LT.Rectangle(llx, lly, urx, ury) : new LT.Rectangle(lly, llx, ury, urx);
            for (int i = 0; i < turns; i++)
            {
                r = r.Rotate();
            }

            return r;
        }
    }

    public static class PageSize
    {
        public static readonly Rectangle A4 = new Rectangle(LT.PageSize.A4);
    }

    public class Document : IDisposable
    {
        internal readonly LT.Document D;
        private bool closed;

        public Document()
        {
            D = new LT.Document();
        }

        public Document(Rectangle pageSize, float marginLeft, float marginRight, float marginTop, float marginBottom)
        {
            D = new LT.Document(pageSize.R, marginLeft, marginRight, marginTop, marginBottom);
        }

        public Rectangle PageSize => new Rectangle(D.PageSize);

        public void Open() => D.Open();

        public bool NewPage() => D.NewPage();

        /// <summary>
        /// In this stub, only the first call on a document that is open reaches the wrapped
        /// document, so a second Close, or a Close before Open, does nothing. iText 5's
        /// Document.Close instead passes every call on to its listeners.
        /// </summary>
        public void Close()
        {
            if (!closed && D.IsOpen())
            {
                closed = true;
                D.Close();
            }
        }

        public void Dispose() => Close();
    }

    public class Image
    {
        internal readonly LT.Image I;

        private Image(LT.Image image)
        {
            I = image;
        }

        public static Image GetInstance(byte[] imgb) => new Image(LT.Image.GetInstance(imgb));

        // As iText 5: the image is encoded in the given format and read back from those bytes.
        public static Image GetInstance(System.Drawing.Image image, System.Drawing.Imaging.ImageFormat format)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                image.Save(stream, format);
                return GetInstance(stream.ToArray());
            }
        }

        public float Width => I.Width;

        public float Height => I.Height;

        public float ScaledHeight => I.ScaledHeight;

        public float RotationDegrees { set => I.RotationDegrees = value; }

        // Only read when an image is laid out in a table cell; the library places its images absolutely.
        public bool ScaleToFitHeight { get; set; } = true;

        public void ScaleToFit(float fitWidth, float fitHeight) => I.ScaleToFit(fitWidth, fitHeight);

        public void SetAbsolutePosition(float absoluteX, float absoluteY) => I.SetAbsolutePosition(absoluteX, absoluteY);
    }

    public class BaseColor
    {
        internal readonly LT.BaseColor C;

        public BaseColor(System.Drawing.Color color)
        {
            C = new LT.BaseColor(color);
        }
    }

    public class Font
    {
        public const int NORMAL = 0;
        public const int BOLD = 1;
        public const int ITALIC = 2;

        internal readonly LT.Font F;

        public Font(pdf.BaseFont bf, float size, int style, BaseColor color)
        {
            F = new LT.Font(bf.F, size, style, color?.C);
        }

        internal Font(LT.Font font)
        {
            F = font;
        }

        public BaseColor Color { set => F.Color = value.C; }

        public float Size { set => F.Size = value; }

        public void SetStyle(int style) => F.SetStyle(style);
    }

    public static class Utilities
    {
        public static float MillimetersToPoints(float value) => LT.Utilities.MillimetersToPoints(value);

        public static float PointsToMillimeters(float value) => LT.Utilities.PointsToMillimeters(value);
    }
}

namespace iTextSharp.text.exceptions
{
    public class InvalidPdfException : IOException
    {
        public InvalidPdfException(string message) : base(message)
        {
        }
    }

    public class BadPasswordException : IOException
    {
        public BadPasswordException(string message) : base(message)
        {
        }
    }
}
