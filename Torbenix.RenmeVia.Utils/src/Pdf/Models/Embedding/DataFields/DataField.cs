/*
 * Shared base of the embeddable field models, giving each its page number, rectangle and page
 * size.
 */
using System.Drawing;

namespace Torbenix.RenmeVia.Utils.Pdf.Models.Embedding.DataFields
{
    public abstract class DataField
    {
        public int PageNumber { get; set; }
        public RectangleF Geometry { get; set; }
        public SizeF PageSize { get; set; }

        protected DataField() { }
    }
}
