/*
 * Signals a malformed placeholder field, as PlaceholderCheckbox throws for an unparsable group
 * mode, optionally wrapping the cause.
 */
using System;

namespace Torbenix.RenmeVia.Utils.Pdf.Models.Parsing
{
    public class PlaceholderFormatException : Exception
    {
        // constructors

        public PlaceholderFormatException(string message) : base(message) { }

        public PlaceholderFormatException(string message, Exception innerException) : base(message, innerException) { }
    }
}
