/*
 * Holds a text field value and its identifiers, placed by DataField's page and geometry.
 */
using System;

namespace Torbenix.RenmeVia.Utils.Pdf.Models.Embedding.DataFields
{
    public class TextField : DataField
    {
        public string Guid { get; set; }
        public string Identifier { get; set; }
        public string Value { get; set; }
        public string UniqueIdentifier { get; set; }
    }
}
