// Stand-in for iTextSharp 5's text layout and annotation drawing types that Pdf/Embedding.cs calls: Phrase, Element,
// FontFactory, ColumnText, PdfGState and PdfAppearance. Each wraps its iTextSharp.LGPLv2.Core counterpart and hands
// the work on.
extern alias lgpl;
using L = lgpl::iTextSharp.text.pdf;
using LT = lgpl::iTextSharp.text;

namespace iTextSharp.text
{
    public static class Element
    {
        public const int ALIGN_LEFT = LT.Element.ALIGN_LEFT;
        public const int ALIGN_CENTER = LT.Element.ALIGN_CENTER;
    }

    public class Phrase
    {
        internal readonly LT.Phrase P;

        public Phrase(string str, Font font)
        {
            P = new LT.Phrase(str, font.F);
        }
    }

    public static class FontFactory
    {
        public static Font GetFont(string fontname) => new Font(LT.FontFactory.GetFont(fontname));
    }
}

namespace iTextSharp.text.pdf
{
    public class ColumnText
    {
        private readonly L.ColumnText c;

        public ColumnText(PdfContentByte canvas)
        {
            c = new L.ColumnText(canvas.C);
        }

        public void SetSimpleColumn(Phrase phrase, float llx, float lly, float urx, float ury, float leading, int alignment) =>
            c.SetSimpleColumn(phrase.P, llx, lly, urx, ury, leading, alignment);

        public int Go() => c.Go();

        public static void ShowTextAligned(PdfContentByte canvas, int alignment, Phrase phrase, float x, float y, float rotation) =>
            L.ColumnText.ShowTextAligned(canvas.C, alignment, phrase.P, x, y, rotation);
    }

    public class PdfGState
    {
        internal readonly L.PdfGState G = new L.PdfGState();

        public float FillOpacity { set => G.FillOpacity = value; }
    }

    public class PdfAppearance : PdfTemplate
    {
        internal PdfAppearance(L.PdfAppearance appearance) : base(appearance)
        {
        }
    }
}
