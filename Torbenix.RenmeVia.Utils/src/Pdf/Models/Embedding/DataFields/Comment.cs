/*
 * Holds a titled text comment placed on a page through DataField.
 */
namespace Torbenix.RenmeVia.Utils.Pdf.Models.Embedding.DataFields
{
    public class Comment : DataField
    {
        public string Title { get; set; }
        public string Text { get; set; }
    }
}
