using System.Drawing;

namespace Torbenix.RenmeVia.Utils.Pdf.Models.General
{
    /// <summary>
    /// Signature image placement meta data.
    /// </summary>
    public class SignatureImage
    {
        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="pageNumber">Page number of placement position.</param>
        /// <param name="lowerLeftCornerPositionPoints">
        /// Position of the image on the page with focus on the lower left corner.
        /// </param>
        /// <param name="bitmap">Image to be placed/embedded.</param>
        public SignatureImage(int pageNumber, PointF lowerLeftCornerPositionPoints, Bitmap bitmap)
        {
            // The position refers to the lower left corner, the same corner that
            // Placeholder.PositionPointsWithOffset describes.
            PageNumber = pageNumber;
            LowerLeftCornerPositionPoints = lowerLeftCornerPositionPoints;
            // The bitmap is stored as given. This class neither copies nor disposes it.
            Bitmap = bitmap;
        }

        /// <summary>
        /// Page number of placement position.
        /// </summary>
        public int PageNumber { get; }

        /// <summary>
        /// Position of the image on the page with focus on the lower left corner.
        /// </summary>
        public PointF LowerLeftCornerPositionPoints { get; }
        
        /// <summary>
        /// Image to be placed/embedded.
        /// </summary>
        public Bitmap Bitmap { get; }
    }
}
