using System.Drawing;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Torbenix.RenmeVia.Utils.Properties;
using Font = iTextSharp.text.Font;

namespace Torbenix.RenmeVia.Utils.Pdf.Helpers
{
    /// <summary>
    /// Creates the fonts the library writes text with: a standard sans-serif or serif font, or for a PDF/A document, which
    /// needs every font embedded, the same kind of font embedded from the resources (arial_ttf, times_ttf).
    /// </summary>
    public static class FontHelper
    {
        /// <summary>
        /// Creates a sans-serif or serif base font.
        /// </summary>
        /// <param name="serif">If <c>true</c>, a serif font (Times), otherwise a sans-serif font (Arial/Helvetica).</param>
        /// <param name="forPdfA">If <c>true</c>, the font is embedded, as PDF/A requires.</param>
        /// <returns>The base font.</returns>
        public static BaseFont CreateITextBaseFontInstance(bool serif, bool forPdfA)
        {
            if (!forPdfA)
            {
                return BaseFont.CreateFont(serif ? BaseFont.TIMES_ROMAN : BaseFont.HELVETICA, BaseFont.CP1252, BaseFont.NOT_EMBEDDED);
            }

            // The name only has to end in ".ttf"; the font program is the resource's bytes.
            return serif
                ? BaseFont.CreateFont("times.ttf", BaseFont.CP1252, BaseFont.EMBEDDED, BaseFont.CACHED, Resources.times_ttf, null)
                : BaseFont.CreateFont("arial.ttf", BaseFont.CP1252, BaseFont.EMBEDDED, BaseFont.CACHED, Resources.arial_ttf, null);
        }

        /// <summary>
        /// Creates the default (sans-serif) base font.
        /// </summary>
        /// <param name="forPdfA">If <c>true</c>, the font is embedded, as PDF/A requires.</param>
        /// <returns>The base font.</returns>
        public static BaseFont CreateDefaultITextBaseFontInstance(bool forPdfA)
        {
            return CreateITextBaseFontInstance(false, forPdfA);
        }

        /// <summary>
        /// Creates a font of a size, style and color on a sans-serif or serif base font.
        /// </summary>
        /// <param name="serif">If <c>true</c>, a serif font, otherwise a sans-serif font.</param>
        /// <param name="size">The font size in points.</param>
        /// <param name="forPdfA">If <c>true</c>, the font is embedded, as PDF/A requires.</param>
        /// <param name="bold">Bold font style?</param>
        /// <param name="italic">Italic font style?</param>
        /// <param name="color">The text color; <c>null</c> for black.</param>
        /// <returns>The font.</returns>
        public static Font CreateITextFontInstance(bool serif, float size, bool forPdfA, bool bold, bool italic, Color? color)
        {
            int style = (bold ? Font.BOLD : Font.NORMAL) | (italic ? Font.ITALIC : Font.NORMAL);
            return new Font(CreateITextBaseFontInstance(serif, forPdfA), size, style, new BaseColor(color ?? Color.Black));
        }
    }
}
