/*
 * Base for placeholders tied to a signature field; the derived constructors set
 * SignatureFieldReference.
 */
using Common.Logging;

namespace Torbenix.RenmeVia.Utils.Pdf.Models.Parsing
{
    public abstract class SignatureRelatedPlaceholder : Placeholder
    {
        // logger

        private static readonly ILog LOGGER = LogManager.GetLogger<SignatureRelatedPlaceholder>();

        // properties

        public string SignatureFieldReference { get; protected set; }

        // constructor

        protected SignatureRelatedPlaceholder(Properties properties, Types.PlaceholderType type, int requiredFieldCount)
                    : base(properties, type, requiredFieldCount) { }

        // instance methods

        public string ComputeUniqueIdentifier(int pageOffset)
        {
            // Logs, then derives the identifier from the position, the page number minus
            // pageOffset and SignatureFieldReference, which is null when no reference was given.
            // Page 5 with offset 2 becomes 3.
            LOGGER.Debug(
                $"  Computing unique identifier for signature-related field \"{Value}\" for AcroField creation " +
                $"on position x/y = {PositionPoints.X}/{PositionPoints.Y} of page {PageNumber} with page offset {pageOffset}...");
            return ComputeUniqueIdentifier(this.PositionPoints, this.PageNumber - pageOffset, this.SignatureFieldReference);
        }
    }
}
