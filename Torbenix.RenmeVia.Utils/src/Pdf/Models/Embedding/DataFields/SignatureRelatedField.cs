/*
 * Holds a typed text value linked to a signature field by SignatureFieldReference, with the font
 * size, serif choice and separator used to render it.
 */
namespace Torbenix.RenmeVia.Utils.Pdf.Models.Embedding.DataFields
{
    public class SignatureRelatedField : DataField
    {
        public int Id { get; set; }
        public string UniqueIdentifier { get; set; }
        public float FontSize { get; set; }
        public bool UseSerifFont { get; set; }
        public string Separator { get; set; }
        public SignatureRelatedFieldType Type { get; set; }
        public string SignatureFieldReference { get; set; }
        public string Value { get; set; }
    }
}
