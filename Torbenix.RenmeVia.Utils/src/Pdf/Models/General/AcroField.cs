using System.Collections.Generic;
using System.Drawing;

namespace Torbenix.RenmeVia.Utils.Pdf.Models.General
{
    /// <summary>
    /// Model of the parsing information of a PDF AcroField.
    /// </summary>
    public class AcroField
    {
        /// <summary>
        /// Unique identifier of the AcroField.
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// The name of the AcroField to be displayed in the UI.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// The type of the AcroField.
        /// </summary>
        public AcroFieldType Type { get; set; }

        /// <summary>
        /// The order of the AcroField e.g. for signing workflows.
        /// </summary>
        public int TabOrder { get; set; }

        /// <summary>
        /// The page number of the AcroField in the PDF document, index starts at one.
        /// </summary>
        public int PageNumber { get; set; }

        /// <summary>
        /// The list items of the AcroField in case if it's a ListBox.
        /// </summary>
        public IList<string> ListItems { get; set; }

        /// <summary>
        /// The rectangle which describes the AcroField position on the PDF page.
        /// </summary>
        public Rectangle Position { get; set; }
    }
}
