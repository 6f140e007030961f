/*
 * Models the values handed to PDF embedding: FormData gives each a label, PlainField adds a text
 * value, and SignatureField carries a signature's placement, image and strokes. SignatureField
 * stores its rectangle with Y measured from the top of the page and exposes PDF-style corners
 * measured from the bottom. Built from a Signature model, it decodes the image, copies the strokes
 * and makes its AcroField name unique. CalculateStrokeCoordinatesForEmbedding then scales the
 * strokes to the field, and Dispose releases the image.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using Torbenix.RenmeVia.Utils.Pdf.Models.Embedding.DataFields;

using Signature = Torbenix.RenmeVia.Utils.Pdf.Models.Embedding.DataFields.Signature;
using ImageHelper = Torbenix.RenmeVia.Utils.Graphics.ImageHelper;
using PdfEmbedding = Torbenix.RenmeVia.Utils.Pdf.Embedding;

namespace Torbenix.RenmeVia.Utils.Pdf.Models.Embedding.FormFields
{
    public abstract class FormData
    {
        public FormData(string label)
        {
            Label = label;
        }

        public string Label { get; }
    }

    public class PlainField : FormData
    {
        public PlainField(string label, string value) : base(label)
        {
            Value = value;
        }

        public string Value { get; }
    }

    public class SignatureField : FormData, IDisposable
    {
        public SignatureField(
            string label, int pageNumber, SizeF pageSize, RectangleF geometry, PointF? placeholderPosition) : base(label)
        {
            PageNumber = pageNumber;
            PageSize = pageSize;
            Geometry = geometry;
            PlaceholderPosition = placeholderPosition;
        }

        /// <summary>
        /// Takes PDF-style corners measured from the bottom of the page and converts them: with
        /// page height 842 and upperRightY 700, the stored rectangle starts at Y = 142.
        /// PlaceholderPosition stays null here.
        /// </summary>
        public SignatureField(
            string label, int pageNumber, SizeF pageSize, float lowerLeftX, float upperRightY, SizeF fieldSize) : base(label)
        {
            PageNumber = pageNumber;
            PageSize = pageSize;
            Geometry = new RectangleF(new PointF(lowerLeftX, pageSize.Height - upperRightY), fieldSize);
        }

        /// <summary>
        /// The label is read with ?. so that a null argument reaches the explicit check below and
        /// raises ArgumentNullException instead of failing inside the base call.
        /// </summary>
        public SignatureField(Signature originalSignature) : base(originalSignature?.Label)
        {
            if (originalSignature == null)
            {
                throw new ArgumentNullException(nameof(originalSignature));
            }

            PageNumber = originalSignature.PageNumber;
            PageSize = originalSignature.PageSize;
            Geometry = originalSignature.Geometry;
            PlaceholderPosition = originalSignature.PlaceholderPosition;
            SignatureDevice = originalSignature.SignatureDevice;
            BlobImage = ImageHelper.GetImageFromDataUrl(originalSignature.Image);
            OriginalStrokes = originalSignature.Strokes;
            AcroFieldName = originalSignature.AcroFieldName;
            // Runs after AcroFieldName is copied, because the generator receives the current name
            // together with the signature's Guid, Identifier and Label.
            EnsureUniqueAcroFieldName(originalSignature.Guid, originalSignature.Identifier, originalSignature.Label);
        }

        /// <summary>
        /// Releases the decoded image and clears it, so a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            BlobImage?.Dispose();
            BlobImage = null;
        }

        public void EnsureUniqueAcroFieldName(string signatureGuid, string signatureIdentifier, string signatureLabel)
        {
            AcroFieldName = PdfEmbedding.GenerateUniqueAcroFieldName(AcroFieldName, signatureGuid, signatureIdentifier, signatureLabel);
        }

        public RectangleF Geometry { get; }
        public int PageNumber { get; }
        public SizeF PageSize { get; }
        public PointF? PlaceholderPosition { get; set; }
        public float LowerLeftX => Geometry.X;
        /// <summary>
        /// Example: page height 842, Geometry Y 142 and height 50 give UpperRightY 700 and
        /// LowerLeftY 650.
        /// </summary>
        public float LowerLeftY => UpperRightY - Geometry.Height;
        public float UpperRightX => Geometry.X + Geometry.Width;
        public float UpperRightY => PageSize.Height - Geometry.Y;
        public Image BlobImage { get; set; }
        public IList<OriginalSignatureStroke> OriginalStrokes { get; set; }
        /// <summary>
        /// Set only by CalculateStrokeCoordinatesForEmbedding, so it stays null until that method
        /// runs.
        /// </summary>
        public IList<SignatureStroke> EmbeddedStrokes { get; private set; }
        public string SignatureDevice { get; set; } = null;
        public string AcroFieldName { get; set; } = null;

        /// <summary>
        /// Maps each stroke point from the capture area onto the field. X is multiplied by the
        /// field width and divided by signatureFieldMaxX, and Y likewise with the height, so X 500
        /// with width 200 and maximum 1000 becomes 100. YValues is read at every X index and must
        /// be at least as long. T and Z fall back to 0 when their lists are null or shorter. Null
        /// OriginalStrokes yields null EmbeddedStrokes.
        /// </summary>
        public void CalculateStrokeCoordinatesForEmbedding(float signatureFieldMaxX, float signatureFieldMaxY)
        {
            if (OriginalStrokes == null)
            {
                EmbeddedStrokes = null;
                return;
            }

            EmbeddedStrokes = new List<SignatureStroke>();

            foreach (var stroke in OriginalStrokes)
            {
                var points = new List<SignatureStrokePoint>();
                for (var i = 0; i < stroke.XValues.Count; i++)
                {
                    points.Add(new SignatureStrokePoint
                    {
                        X = stroke.XValues[i] * Geometry.Width / signatureFieldMaxX, 
                        Y = stroke.YValues[i] * Geometry.Height / signatureFieldMaxY,
                        T = (stroke.TValues?.Count ?? 0) > i ? stroke.TValues[i] : 0,
                        Z = (stroke.ZValues?.Count ?? 0) > i ? stroke.ZValues[i] : 0
                    });
                }
                EmbeddedStrokes.Add(new SignatureStroke { Points = points });
            }
        }
    }

    public class SignatureStrokePoint
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public double T { get; set; }
    }

    public class SignatureStroke
    {
        public IList<SignatureStrokePoint> Points { get; set; }
    }
}
