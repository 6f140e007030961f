/*
 * Carries a captured signature to embed: its image, pen strokes, capture device, label and
 * identifiers, the AcroField name to use, and the maximum X and Y of the capture area.
 */
using System.Collections.Generic;
using System.Drawing;
using Newtonsoft.Json;
using Torbenix.RenmeVia.Utils.Pdf.Models.Embedding;

namespace Torbenix.RenmeVia.Utils.Pdf.Models.Embedding.DataFields
{
    public class Signature : DataField
    {
        public string Guid { get; set; }
        /// <summary>
        /// SignatureField reads this as a data URL and decodes it into an Image.
        /// </summary>
        public string Image { get; set; }
        public IList<OriginalSignatureStroke> Strokes { get; set; }
        public string SignatureDevice { get; set; }
        public string Label { get; set; }
        public string Identifier { get; set; }
        public float SignatureFieldMaxX { get; set; }
        public float SignatureFieldMaxY { get; set; }
        public PointF PlaceholderPosition { get; set; }
        public string AcroFieldName { get; set; }
    }
}
