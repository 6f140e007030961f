using System;
using System.Collections.Generic;
using System.Linq;
using System.util;
using iTextSharp.text.pdf.parser;

namespace Torbenix.RenmeVia.Utils.Pdf.Helpers
{
    /// <summary>
    /// Render listener that finds the free (empty) areas of a page. It starts from the whole search box; the box of every
    /// text and image drawn cuts each free area it overlaps into the parts left, right, below and above it. Parts smaller
    /// than the minimum size, and parts lying inside another free area, are dropped.
    /// </summary>
    public class FreeSpaceFinder : IRenderListener
    {
        private readonly float _minWidth;
        private readonly float _minHeight;

        /// <summary>
        /// Creates a finder for the free areas inside a box.
        /// </summary>
        /// <param name="initialBox">The box to search (e.g. the crop box of the page).</param>
        /// <param name="minWidth">The minimum width of a free area.</param>
        /// <param name="minHeight">The minimum height of a free area.</param>
        public FreeSpaceFinder(RectangleJ initialBox, float minWidth, float minHeight)
        {
            _minWidth = minWidth;
            _minHeight = minHeight;
            FreeSpaces = new List<RectangleJ>();
            Add(FreeSpaces, initialBox.X, initialBox.Y, initialBox.Width, initialBox.Height);
        }

        /// <summary>
        /// The free areas found so far (in PDF coordinates, origin bottom left).
        /// </summary>
        public List<RectangleJ> FreeSpaces { get; private set; }

        public void BeginTextBlock()
        {
        }

        public void EndTextBlock()
        {
        }

        public void RenderText(TextRenderInfo renderInfo)
        {
            RectangleJ ascent = renderInfo.GetAscentLine().GetBoundingRectange();
            RectangleJ descent = renderInfo.GetDescentLine().GetBoundingRectange();
            float left = Math.Min(ascent.X, descent.X);
            float right = Math.Max(ascent.X + ascent.Width, descent.X + descent.Width);
            Occupy(new RectangleJ(left, descent.Y, right - left, ascent.Y - descent.Y));
        }

        public void RenderImage(ImageRenderInfo renderInfo)
        {
            Matrix ctm = renderInfo.GetImageCTM();
            Occupy(new RectangleJ(ctm[Matrix.I31], ctm[Matrix.I32], ctm[Matrix.I11], ctm[Matrix.I22]));
        }

        private void Occupy(RectangleJ used)
        {
            List<RectangleJ> parts = new List<RectangleJ>();
            foreach (RectangleJ free in FreeSpaces)
            {
                if (free.X >= used.X + used.Width || used.X >= free.X + free.Width || free.Y >= used.Y + used.Height || used.Y >= free.Y + free.Height)
                {
                    parts.Add(free);
                    continue;
                }

                Add(parts, free.X, free.Y, used.X - free.X, free.Height);
                Add(parts, used.X + used.Width, free.Y, free.X + free.Width - used.X - used.Width, free.Height);
                Add(parts, free.X, free.Y, free.Width, used.Y - free.Y);
                Add(parts, free.X, used.Y + used.Height, free.Width, free.Y + free.Height - used.Y - used.Height);
            }

            // Of areas lying inside one another only the outer one stays (of equal ones, the first).
            FreeSpaces = parts.Where((part, i) => !parts.Where((other, j) => j != i && Inside(part, other) && (!Inside(other, part) || j < i)).Any()).ToList();
        }

        private void Add(List<RectangleJ> list, float x, float y, float width, float height)
        {
            if (width > 0 && height > 0 && width >= _minWidth && height >= _minHeight)
            {
                list.Add(new RectangleJ(x, y, width, height));
            }
        }

        private static bool Inside(RectangleJ inner, RectangleJ outer) =>
            inner.X >= outer.X && inner.Y >= outer.Y && inner.X + inner.Width <= outer.X + outer.Width && inner.Y + inner.Height <= outer.Y + outer.Height;
    }
}
