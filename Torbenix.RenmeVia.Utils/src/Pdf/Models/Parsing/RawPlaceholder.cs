/*
 * Holds placeholder data found on a page. RawPlaceholder keeps the point where a snippet was
 * found, its cleaned identifier and, set later, its text. SimpleSignaturePlaceholder is an
 * immutable record of a signature box's position, size, page and flags.
 */
using System.Drawing;

namespace Torbenix.RenmeVia.Utils.Pdf.Models.Parsing
{
    internal class RawPlaceholder
    {
        // properties
        public PointF Coordinates { get; }
        public string Identifier { get; }
        public string Text { get; set; }

        // constructor
        public RawPlaceholder(PointF coordinates, string identifierSnippet)
        {
            Coordinates = coordinates;
            // "{Signature," becomes "Signature", but " {X," becomes "{X", because the brace is
            // trimmed before the whitespace.
            Identifier = identifierSnippet.TrimStart('{').TrimEnd(',').Trim();
        }
    }

    public class SimpleSignaturePlaceholder
    {
        public float XPoints { get; }

        public float YPoints { get; }

        public float Height { get; }

        public float Width { get; }

        public string Label { get; }

        public int PageNumber { get; }

        public int SequenceNumber { get; }

        public bool Mandatory { get; }

        public bool Rotated { get; }

        public float PageHeight { get; }

        public float PageWidth { get; }

        /// <summary>
        /// Height comes before width in the parameter list.
        /// </summary>
        public SimpleSignaturePlaceholder(float xPoints, float yPoints, float height, float width, string label, int pageNumber, int sequenceNumber, bool mandatory, bool rotated, float pageHeight, float pageWidth)
        {
            XPoints = xPoints;
            YPoints = yPoints;
            Height = height;
            Width = width;
            Label = label;
            PageNumber = pageNumber;
            SequenceNumber = sequenceNumber;
            Mandatory = mandatory;
            Rotated = rotated;
            PageHeight = pageHeight;
            PageWidth = pageWidth;
        }
    }
}
