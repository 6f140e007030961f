using System.Collections.Generic;
using System.IO;
using System.Linq;
using iTextSharp.text;
using iTextSharp.text.pdf;
using JetBrains.Annotations;
using Torbenix.RenmeVia.Utils.General;
using Torbenix.RenmeVia.Utils.Pdf.Types;

namespace Torbenix.RenmeVia.Utils.Pdf.Models.Parsing
{
    /// <summary>
    /// Identifier containing all information durring server parsing,
    /// e.g. to compute the position on whcih the Signature needs to be embedded.
    /// </summary>
    public class PlaceholderSignature : ComplexPlaceholder
    {
        /// <summary>
        /// Indicates if the signatures should be rotatedn.
        /// </summary>
        public bool Rotated { get; }

        /// <summary>
        /// Indicates if the current signature was already embedded in the PDF document.
        /// This will be used e.g. to not apply the cross page elements more than once.
        /// </summary>
        public bool AlreadyEmbedded { get; set; }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="properties">
        /// The properties of the placeholder, usually an identifier string instance,
        /// the page index on which the placeholder element was found as well as the
        /// position of the element encoded as placeholder.
        /// </param>
        /// <exception cref="PlaceholderFormatException">If the format or number of fields encoded as placeholder are invalid.</exception>
        public PlaceholderSignature([NotNull]Properties properties) : base(properties, PlaceholderType.Signature, 7)
        {
            // Only the exact value "R" marks rotation; any other seventh field counts as not
            // rotated. The base constructor requires seven fields, so index 6 always exists.
            Rotated = Parts[6] == "R";
        }

        /// <summary>
        /// Goes through all the signature fields in the given PDF document and replaces
        /// them with their RenmeVia.NET placeholder counter parts.
        /// </summary>
        /// <param name="pdf">The PDF document as byte array which contains Acroform signature fields.</param>
        /// <param name="signatures">
        /// A mapping between the signature form field names and the to be replaced placeholders.
        /// </param>
        /// <returns>PDF document as byte array with RenmeVia.NET placeholders.</returns>
        public static byte[] ReplaceSignatureFieldsByPlaceholders(
            byte[] pdf,
            Dictionary<string, System.Tuple<string, bool>> signatures
        )
        {
            using (var ms = new MemoryStream())
            {
                using (var pdfReader = new PdfReader(pdf))
                {
                    using (var pdfStamper = new PdfStamper(pdfReader, ms))
                    {
                        // Flattening turns the remaining form fields into static content in the
                        // output.
                        pdfStamper.FormFlattening = true;

                        var i = 0;
                        // The counter i only advances for fields that are signature fields. This
                        // keeps the written indices consecutive among the replaced placeholders.
                        foreach (var signature in signatures)
                        {
                            // Keys that are not signature fields, or that are absent from the
                            // document, are skipped silently.
                            if (pdfReader.AcroFields.GetFieldType(signature.Key) == AcroFields.FIELD_TYPE_SIGNATURE)
                            {
                                // Only the first widget position is used if a field appears more
                                // than once.
                                var position = pdfReader.AcroFields.GetFieldPositions(signature.Key)[0];

                                // Get the page content
                                var cb = pdfStamper.GetUnderContent(position.page);
                                var helvetica = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, false);

                                // Start new text object
                                cb.SaveState();
                                cb.BeginText();

                                // Write some text in invisible color (with default font size 1pt)
                                // This way the text can't be seen visually but will be detected by signature parsing on sign receiver side.
                                // — MOVE TEXT TO START POSITION
                                cb.MoveText(position.position.Left, position.position.Bottom);
                                // – SET FONT SIZE TO A VERY SMALL SIZE BUT NOT TOO SMALL (OTHERWISE THE PLACEHOLDER STRING MAY B HEREDUCED BY ITEXTSHARP TO AN EMPTY STRING
                                cb.SetFontAndSize(helvetica, 1);
                                // – START TEXT OUTPUT
                                cb.SetColorFill(new BaseColor(System.Drawing.Color.Transparent));
                                // The written text follows the layout the placeholder parser
                                // expects: type "S", zero offsets, width and height in
                                // millimeters, "N" (required), "R" or "O" for rotation, a running
                                // index and the quoted label. Its seventh field is the one
                                // PlaceholderSignature reads for Rotated.
                                cb.ShowText("{" + $"S,0,0," +
                                            $"{UnitsConverter.PointsToMillimeters(position.position.Width)}," +
                                            $"{UnitsConverter.PointsToMillimeters(position.position.Height)}," +
                                            $"N,{(signature.Value.Item2 ? "R" : "O")},{i++},\"{signature.Value.Item1}\"" +
                                "}");

                                // End text object
                                cb.EndText();

                                // Return previously saved state
                                cb.RestoreState();

                                // The signature field is removed after its marker is drawn, so the
                                // output holds the hidden text in place of the form field.
                                pdfStamper.AcroFields.RemoveField(signature.Key);
                            }
                        }

                        // The stamper must be closed before reading the stream, otherwise the PDF
                        // bytes are incomplete.
                        pdfStamper.Close();

                        return ms.ToArray();
                    }
                }
            }
        }
    }
}
