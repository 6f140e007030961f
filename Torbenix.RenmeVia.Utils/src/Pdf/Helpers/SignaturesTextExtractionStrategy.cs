using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Torbenix.RenmeVia.Utils.General;
using Torbenix.RenmeVia.Utils.Pdf.Models.Embedding.FormFields;
using Torbenix.RenmeVia.Utils.Pdf.Models.Parsing;

namespace Torbenix.RenmeVia.Utils.Pdf.Helpers
{
    /// <summary>
    /// Reads the signature placeholders "{S,left,bottom,width,height,…,…,sequence,"label"}" (offsets and sizes in
    /// whole millimetres) of a page, as PlaceholderSignature.ReplaceSignatureFieldsByPlaceholders writes them in
    /// hidden text, and collects a signature field for each: its lower left corner is the baseline start of the
    /// opening bracket moved by the offsets. Text that is not closed or has fewer fields is no such placeholder.
    /// One instance collects the fields of all pages; set the page number and size before each page.
    /// </summary>
    public class SignaturesTextExtractionStrategy : AdvancedPlaceholderStrategy
    {
        public SignaturesTextExtractionStrategy() : base(new[] { "S" })
        {
        }

        public SizeF PageSize { get; set; }

        public int PageNumber { get; set; }

        public IList<SignatureField> Signatures { get; } = new List<SignatureField>();

        protected override void ProcessText(string text, IList<PointF> positions)
        {
            PlaceholdersFound.Clear();
            base.ProcessText(text, positions);
            foreach (RawPlaceholder placeholder in PlaceholdersFound.Where(p => p.Text.EndsWith("}")))
            {
                string[] parts = placeholder.Text.TrimStart('{').TrimEnd('}').Split(new[] { ',' }, 9).Select(p => p.Trim()).ToArray();
                if (parts.Length < 9)
                {
                    continue;
                }

                float left = placeholder.Coordinates.X + UnitsConverter.MillimetersToPoints(Convert.ToInt32(parts[1]));
                float bottom = placeholder.Coordinates.Y + UnitsConverter.MillimetersToPoints(Convert.ToInt32(parts[2]));
                var size = new SizeF(UnitsConverter.MillimetersToPoints(Convert.ToInt32(parts[3])), UnitsConverter.MillimetersToPoints(Convert.ToInt32(parts[4])));
                Signatures.Add(new SignatureField(parts[8].Trim('"'), PageNumber, PageSize, left, bottom + size.Height, size));
            }
        }
    }
}
