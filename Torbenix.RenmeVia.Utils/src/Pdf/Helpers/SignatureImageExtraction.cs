using iTextSharp.text.pdf;
using iTextSharp.text.pdf.parser;

namespace Torbenix.RenmeVia.Utils.Pdf.Helpers
{
    /// <summary>
    /// Extracts the image that the appearance of a signature field shows.
    /// </summary>
    public class SignatureImageExtraction
    {
        /// <summary>
        /// Form XObjects nest a few levels in a signature appearance (e.g. AP/N → FRM → n2 → image); deeper nesting is not followed.
        /// </summary>
        private const int MaxDepth = 8;

        private readonly PdfReader _reader;

        /// <summary>
        /// Creates an extraction for the signature fields of a document.
        /// </summary>
        /// <param name="reader">The reader of the document.</param>
        public SignatureImageExtraction(PdfReader reader)
        {
            _reader = reader;
        }

        /// <summary>
        /// Finds the first image in the normal appearance of the field's first widget, following the form XObjects it draws.
        /// </summary>
        /// <param name="fieldName">The name of the signature field.</param>
        /// <returns>The image, or <c>null</c> if the field or an image in its appearance is missing.</returns>
        public PdfImageObject ExtractImage(string fieldName)
        {
            PdfDictionary widget = _reader.AcroFields.GetFieldItem(fieldName)?.GetWidget(0);
            PRStream image = FindImage(widget?.GetAsDict(PdfName.AP)?.GetDirectObject(PdfName.N), 0);
            return image == null ? null : new PdfImageObject(image);
        }

        private static PRStream FindImage(PdfObject xObject, int depth)
        {
            if (!(xObject is PRStream stream) || depth > MaxDepth)
            {
                return null;
            }

            if (stream.Get(PdfName.SUBTYPE) == PdfName.IMAGE)
            {
                return stream;
            }

            PdfDictionary xObjects = stream.GetAsDict(PdfName.RESOURCES)?.GetAsDict(PdfName.XOBJECT);
            if (xObjects == null)
            {
                return null;
            }

            foreach (PdfName name in xObjects.Keys)
            {
                PRStream image = FindImage(xObjects.GetDirectObject(name), depth + 1);
                if (image != null)
                {
                    return image;
                }
            }

            return null;
        }
    }
}
