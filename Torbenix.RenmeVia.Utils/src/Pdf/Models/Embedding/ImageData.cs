/*
 * Pairs an Image with the page number and rectangle where it is to be placed; all three are fixed
 * at construction.
 */
using System.Drawing;

namespace Torbenix.RenmeVia.Utils.Pdf.Models.Embedding
{
    public class ImageData
    {
        public ImageData(int pageNumber, RectangleF geometry, Image image)
        {
            PageNumber = pageNumber;
            Geometry = geometry;
            Image = image;
        }

        public int PageNumber { get; }
        public RectangleF Geometry { get; }
        public Image Image { get; }
    }
}
