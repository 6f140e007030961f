/*
 * Parses location, date and combined location-date placeholders. The ones with a query dialog take
 * its text from a given field, and each may end with an optional signature field reference.
 */
using Torbenix.RenmeVia.Utils.Pdf.Models.Embedding.DataFields;
using Torbenix.RenmeVia.Utils.Pdf.Types;

namespace Torbenix.RenmeVia.Utils.Pdf.Models.Parsing
{
    public class PlaceholderLocationDate : SignatureRelatedQueryDialogPlaceholder
    {
        // properties

        public string Separator { get; }

        // constructor

        public PlaceholderLocationDate(Properties properties)
            : base(properties, PlaceholderType.LocationDate, 7, 6)
        {
            // LocationDate layout: field 5 is the separator, 6 the dialog text, and 7 the optional
            // reference.
            Separator = Unescape(Parts[5]);
            SignatureFieldReference = Parts.Length >= 8 ? Parts[7] : null;
        }
    }

    public class PlaceholderLocation : SignatureRelatedQueryDialogPlaceholder
    {
        // constructor

        public PlaceholderLocation(Properties properties)
            : base(properties, PlaceholderType.Location, 6, 5)
        {
            SignatureFieldReference = Parts.Length >= 7 ? Parts[6] : null;
        }
    }

    public class PlaceholderDate : SignatureRelatedTextPlaceholder
    {
        // constructor

        public PlaceholderDate(Properties properties)
            : base(properties, PlaceholderType.Date, 5)
        {
            // Date has no dialog, so its optional reference sits at field 5.
            SignatureFieldReference = Parts.Length >= 6 ? Parts[5] : null;
        }
    }
}
