/*
 * Carries one checkbox to embed into a PDF, adding to DataField's page and geometry its label,
 * ordering, required flag, style, checked state and optional group identifier and mode.
 */
using System;
using Torbenix.RenmeVia.Utils.Pdf.Models.General;

namespace Torbenix.RenmeVia.Utils.Pdf.Models.Embedding.DataFields
{
    public class Checkbox : DataField
    {
        public int Id { get; set; }
        public string Guid { get; set; }
        public string Label { get; set; }
        public int SequenceNumber { get; set; }
        public bool Required { get; set; }
        public string Style { get; set; }
        public string Identifier { get; set; }
        public string GroupIdentifier { get; set; }
        public CheckboxGroupModus? GroupModus { get; set; }
        public bool Checked { get; set; }
    }
}
