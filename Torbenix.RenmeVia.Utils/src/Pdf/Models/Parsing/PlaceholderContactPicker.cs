/*
 * Parses several placeholder kinds from the split fields in Parts. Each constructor passes its
 * type and a field count to its base, which runs first, and then reads further values at fixed
 * indices. Optional trailing fields are read only after a Parts.Length check. Signature-related
 * kinds build on SignatureRelatedPlaceholder, while text and checkbox build on ComplexPlaceholder.
 */
using System.Linq;

using Common.Logging;

using Torbenix.RenmeVia.Utils.Pdf.Models.General;
using Torbenix.RenmeVia.Utils.Pdf.Types;

namespace Torbenix.RenmeVia.Utils.Pdf.Models.Parsing
{
    public class PlaceholderContactPicker : SignatureRelatedPlaceholder
    {
        public string PropertyName { get; }

        public PlaceholderContactPicker(Properties properties) 
            : base(properties, PlaceholderType.ContactPicker, 6)
        {
            // Trim removes all leading and trailing double quotes, e.g. "Name" becomes Name.
            PropertyName = Parts[5].Trim('"');
        }
    }

    public class PlaceholderSignatureInfo : SignatureRelatedQueryDialogPlaceholder
    {
        public PlaceholderSignatureInfo(Properties properties)
            : base(properties, PlaceholderType.SignatureInfo, 6, 5)
        {
            // Field 5 holds the dialog text; field 6, the signature field reference, is optional
            // and null when absent.
            SignatureFieldReference = Parts.Length >= 7 ? Parts[6] : null;
        }
    }

    public abstract class SignatureRelatedTextPlaceholder : SignatureRelatedPlaceholder
    {
        // properties

        public bool UseSerifFont { get; }

        public float FontSize { get; }
                
        // constructor

        protected SignatureRelatedTextPlaceholder(Properties properties, PlaceholderType type, int requiredFieldCount) : base(properties, type, requiredFieldCount)
        {
            // Only an exact uppercase T selects a serif font.
            UseSerifFont = Parts[3] == "T";

            FontSize = float.Parse(Parts[4]);
            WidthMillimeters = 100;
            // Height is the font size converted from points to millimetres and truncated, so 12
            // pt, about 4.23 mm, gives 4.
            HeightMillimeters = (int)iTextSharp.text.Utilities.PointsToMillimeters(FontSize);
        }
    }

    public class SignatureRelatedQueryDialogPlaceholder : SignatureRelatedTextPlaceholder
    {
        // properties

        public string DialogText { get; }

        // constructor

        public SignatureRelatedQueryDialogPlaceholder(
            Properties properties, PlaceholderType type, int requiredFieldCount, int dialogTextFieldIndex) : 
            base(properties, type, requiredFieldCount)
        {
            DialogText = Unescape(Parts[dialogTextFieldIndex]);
        }
    }

    /// <summary>
    /// Needs 13 fields; besides ComplexPlaceholder's, it reads the serif flag at 6, font size at 10
    /// and min and max character counts at 11 and 12.
    /// </summary>
    public class PlaceholderText : ComplexPlaceholder
    {
        // logger

        private static readonly ILog LOGGER = LogManager.GetLogger<PlaceholderText>();

        // properties

        public bool UseSerifFont { get; }

        public float FontSize { get; }

        public int MinimumCharactersCount { get; }
        
        public int MaximumCharactersCount { get; }

        // constructor

        public PlaceholderText(Properties properties) : base(properties, PlaceholderType.Text, 13)
        {
            UseSerifFont = Parts[6] == "T";

            FontSize = float.Parse(Parts[10]);
            MinimumCharactersCount = int.Parse(Parts[11]);
            MaximumCharactersCount = int.Parse(Parts[12]);
        }

        // instance methods

        public string ComputeUniqueIdentifier(int pageOffset)
        {
            LOGGER.Debug(
                $"  Computing unique identifier for text field \"{Value}\" for AcroField creation " +
                $"on position x/y = {PositionPoints.X}/{PositionPoints.Y} of page {PageNumber} with page offset {pageOffset}...");
             // Subtracts pageOffset from the page number, so page 7 with offset 4 is keyed as page
             // 3. It keys on Identifier, where the signature-related variant uses
             // SignatureFieldReference.
             return ComputeUniqueIdentifier(this.PositionPoints, this.PageNumber - pageOffset, this.Identifier);
        }   
    }

    public abstract class ComplexPlaceholder : Placeholder
    {
        // properties

        public bool Required { get; }

        public int SequenceNumber { get; }

        public string Label { get; }

        public string Identifier { get; }
        
        // constructor

        protected ComplexPlaceholder(Properties properties, PlaceholderType type, int requiredFieldCount) : base(properties, type, requiredFieldCount)
        {
            // Fields 3 and 4 give width and height in millimetres; Convert.ToInt32 throws on
            // non-integer text.
            WidthMillimeters = System.Convert.ToInt32(Parts[3]);
            HeightMillimeters = System.Convert.ToInt32(Parts[4]);

            // Any value other than exactly O makes the placeholder required.
            Required = Parts[5] != "O";
            // Sequence number and label fall back to 0 and the type name when their fields are
            // missing or empty.
            SequenceNumber = Parts.Length < 8 || string.IsNullOrEmpty(Parts[7]) ? 0 : System.Convert.ToInt32(Parts[7]);
            Label = Parts.Length < 9 || string.IsNullOrEmpty(Parts[8]) ? type.ToString() : Unescape(Parts[8]);

            /*
             * RTL support
             */

            if (Label.Contains("[RTL:") && Label.IndexOf("]", Label.IndexOf("[RTL:")) >= 0)
            {
                var start = Label.IndexOf("[RTL:") + 5;
                var end = Label.IndexOf("]", start);

                Label = new string(
                    Label.Substring(start, end - start)
                        .Reverse()
                        .ToArray());
            }

            // Field 9 is taken as is when present, even if empty; otherwise the type name plus 1
            // is used, e.g. Checkbox1.
            Identifier = Parts.Length > 9 ? Parts[9] : $"{type}1";
        }
    }

    public class PlaceholderCheckbox : ComplexPlaceholder
    {
        // properties

        public string Style { get; }

        public string GroupIdentifier { get; }

        public CheckboxGroupModus? GroupModus { get; }

        public bool Checked { get; }

        // constructor

        public PlaceholderCheckbox(Properties properties, bool @checked = false) : base(properties, PlaceholderType.Checkbox, 10)
        {
            Checked = @checked;
            Style = Parts[6];

            // Group identifier and mode need at least 12 fields; with 10 or 11, both stay null.
            if (Parts.Length >= 12)
            {
                GroupIdentifier = Parts[10];

                var modus = Parts[11];

                try
                {
                    // A blank group identifier leaves GroupModus null and ignores the mode text.
                    if (!string.IsNullOrWhiteSpace(GroupIdentifier))
                    {
                        // Enum.Parse is case-sensitive and also accepts numeric strings; any
                        // failure is wrapped below.
                        GroupModus = (CheckboxGroupModus) System.Enum.Parse(typeof(CheckboxGroupModus), modus);
                    }
                }
                catch (System.Exception e)
                {
                    throw new PlaceholderFormatException(
                        $"Invalid group modus \"{modus}\" specified for checkbox \"{Label}\" (identifier \"{Identifier}\") " +
                        $"on page {PageNumber} of combined documents! A valid group modus specification is required, if a non-empty group " +
                        $"identifier is specified!", e);
                }
            }
        }
    }
}
