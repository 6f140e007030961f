using iTextSharp.text;
using JetBrains.Annotations;
using System;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Torbenix.RenmeVia.Utils.Pdf.Types;

namespace Torbenix.RenmeVia.Utils.Pdf.Models.Parsing
{
    /// <summary>
    /// Identifier containing all information durring server parsing,
    /// e.g. to compute the position on whcih an element needs to be embedded.
    /// </summary>
    public abstract class Placeholder
    {
        private static readonly Common.Logging.ILog LOGGER = Common.Logging.LogManager.GetLogger<Placeholder>();

        /// <summary>
        /// The properties of the placeholder instance.
        /// </summary>
        public class Properties
        {
            /// <summary>
            /// Ctor.
            /// </summary>
            /// <param name="value">Parsing identifier string from the document.</param>
            /// <param name="pageNumber">Page number on which the identifier was detected.</param>
            /// <param name="pageSize">Page size at the time of object instantiation.</param>
            /// <param name="position">Position of the identifier on the current page.</param>
            public Properties([NotNull] string value, int pageNumber, SizeF pageSize, PointF position)
            {
                Value = value;
                PageNumber = pageNumber;
                PositionPoints = position;
                PageSizePoints = pageSize;
            }

            /// <summary>
            /// Parsing identifier string from the document.
            /// </summary>
            [NotNull]
            public string Value { get; }

            /// <summary>
            /// Page number on which the identifier was detected.
            /// </summary>
            public int PageNumber { get; }

            /// <summary>
            /// Position of the identifier on the current page.
            /// </summary>
            public PointF PositionPoints { get; }

            /// <summary>
            /// Page size at the time of object instantiation.
            /// </summary>
            public SizeF PageSizePoints { get; }
        }

        private readonly Properties _properties;

        private int _widthMillimeters;
        private int _heightMillimeters;
        private int _widthPoints;
        private int _heightPoints;

        private readonly float _xPointsWithOffset;
        private float _yPointsWithOffset;

        /// <summary>
        /// Parsing identifier string from the document.
        /// </summary>
        [NotNull]
        public string Value => _properties.Value;

        /// <summary>
        /// Page number on which the identifier was detected.
        /// </summary>
        public int PageNumber => _properties.PageNumber;

        /// <summary>
        /// Position of the identifier on the current page.
        /// </summary>
        public PointF PositionPoints => _properties.PositionPoints;

        /// <summary>
        /// Position offseted to the lower left corner of the element itself.
        /// </summary>
        public PointF PositionPointsWithOffset => new PointF(_xPointsWithOffset, _yPointsWithOffset);

        /// <summary>
        /// Size of the identifier dimensions on the current page.
        /// </summary>
        public Size SizePoints => new Size(_widthPoints, _heightPoints);

        /// <summary>
        /// Size of the current page on which the identifier was detected.
        /// </summary>
        public SizeF PageSizePoints => _properties.PageSizePoints;

        /// <summary>
        /// Type of the placeholder.
        /// </summary>
        public PlaceholderType PlaceholderType { get; }

        /// <summary>
        /// Width in units of millimeters encoded in the identifier.
        /// </summary>
        protected int WidthMillimeters
        {
            private get => _widthMillimeters;
            set
            {
                _widthMillimeters = value;
                // The point size is cached whenever the millimeter value changes and is truncated
                // to an integer.
                _widthPoints = (int)Utilities.MillimetersToPoints(_widthMillimeters);
            }
        }

        /// <summary>
        /// Height im unit of millimeters encoded in the identifier.
        /// </summary>
        protected int HeightMillimeters
        {
            private get => _heightMillimeters;
            set
            {
                _heightMillimeters = value;
                _heightPoints = (int)Utilities.MillimetersToPoints(_heightMillimeters);
                // The height is subtracted from the y offset, so the stored position ends up at
                // the element's lower left corner. Each assignment subtracts again, which means
                // HeightMillimeters should be set only once.
                _yPointsWithOffset -= _heightPoints;
            }
        }
        
        /// <summary>
        /// Array of raw properties encoded in the identifier.
        /// </summary>
        [NotNull, ItemNotNull]
        protected string[] Parts { get; }

        /// <summary>
        /// Indicates if successfully parsed, defaults to true.
        /// </summary>
        // ReSharper disable once UnusedAutoPropertyAccessor.Global
        public bool Parsed { get; set; } = true;

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="properties">
        /// The properties of the placeholder, usually an identifier string instance,
        /// the page index on which the placeholder element was found as well as the
        /// position of the element encoded as placeholder.
        /// </param>
        /// <param name="type">The type of the placeholder.</param>
        /// <param name="requiredFieldCount">The number of required fields for a placeholder of the given type.</param>
        /// <exception cref="ArgumentNullException">If the parameter <paramref name="properties"/> is null.</exception>
        /// <exception cref="PlaceholderFormatException">If the format of the provided identifier is invalid.</exception>
        protected Placeholder(
            [NotNull] Properties properties,
            PlaceholderType type,
            int requiredFieldCount
        )
        {
            // A null properties object is rejected before anything else, since every later check
            // reads Value and PageNumber from it.
            _properties = properties ?? throw new ArgumentNullException(nameof(properties));

            // The identifier must be wrapped in curly brackets. An identifier such as "S,0,0"
            // without them fails here, before any splitting happens.
            if (!Value.StartsWith("{") || !Value.EndsWith("}"))
            {
                throw new PlaceholderFormatException(
                    $"Parsing identifier \"{Value}\" on page {_properties.PageNumber} of combined documents" +
                    $" does not start or end with a curly bracket."
                );
            }
            
            // An escaped comma "\," is rewritten as "\\" so that the split on commas below does
            // not break it apart. Unescape turns the "\\" back into a comma.
            var value = Value.Replace("\\,", "\\\\");
            // The outer brackets are trimmed and every field is trimmed of whitespace. So "{S, 0,
            // 0}" yields the parts "S", "0" and "0".
            Parts = value.TrimStart('{').TrimEnd('}').Split(',').Select(p => p.Trim()).ToArray();
            PlaceholderType = type;

            // Every placeholder needs at least three fields: the type identifier, the left offset
            // and the bottom offset. Those three are read unconditionally below.
            if (requiredFieldCount < 3)
            {
                requiredFieldCount = 3;
            }
            
            if (Parts.Length < requiredFieldCount)
            {
                throw new PlaceholderFormatException(
                    $"Parsing identifier \"{Value}\" on page {_properties.PageNumber} of combined documents" +
                    $" does only contain {Parts.Length} fields. Required are {requiredFieldCount} for type {PlaceholderType}. Check the" +
                    $" documentation for details!"
                );
            }

            // The first field has to match the identifier for the expected type. A "D" placeholder
            // passed to the signature constructor is therefore rejected.
            if (Parts[0] != DetermineParsingIdentifier(PlaceholderType))
            {
                throw new PlaceholderFormatException(
                    $"Parsing identifier \"{Value}\" on page {_properties.PageNumber} of combined documents" +
                    $" starts with wrong identifier {Parts[0]}. Required is {PlaceholderType}."
                );
            }
            
            // Convert.ToInt32 throws FormatException for non-numeric offsets, not
            // PlaceholderFormatException. Offsets are whole millimeters.
            var left = Convert.ToInt32(Parts[1]);
            var bottom = Convert.ToInt32(Parts[2]);

            // The offsets are converted from millimeters to points, added to the detected position
            // and truncated to whole points. The y value is reduced later by the height once
            // HeightMillimeters is set.
            _xPointsWithOffset = (int) (PositionPoints.X + Utilities.MillimetersToPoints(left));
            _yPointsWithOffset = (int)(PositionPoints.Y + Utilities.MillimetersToPoints(bottom));
        }

        /// <summary>
        /// Determines the parsing identifier for the given type.
        /// </summary>
        /// <param name="type">The <see cref="PlaceholderType"/> instance.</param>
        /// <returns>A string instance for the corresponding type.</returns>
        /// <exception cref="PlaceholderFormatException">If the type cannot be mapped to a parsing identifier.</exception>
        public static string DetermineParsingIdentifier(PlaceholderType type)
        {
            switch (type)
            {
                case PlaceholderType.Date:
                    return "D";
                case PlaceholderType.ContactPicker:
                    return "CP";
                case PlaceholderType.Location:
                    return "L";
                case PlaceholderType.LocationDate:
                    return "LD";
                case PlaceholderType.SignatureInfo:
                    return "SI";
                case PlaceholderType.Signature:
                    return "S";
                case PlaceholderType.Checkbox:
                    return "C";
                case PlaceholderType.Text:
                    return "T";
                default:
                    throw new PlaceholderFormatException("Unsupported parsing identifier type \"" + Enum.GetName(typeof(PlaceholderType), type) + "\" encountered in the provided document(s)!");
            }
        }

        /// <summary>
        /// Computes a unique identifier for creating acro forms.
        /// </summary>
        /// <param name="position">The device independant position on the corresponding page.</param>
        /// <param name="pageNumber">The page number of the corresponding page.</param>
        /// <param name="label">A label string used for computing the unique identifier.</param>
        /// <returns>A string instance containing the unique identifier.</returns>
        public static string ComputeUniqueIdentifier(PointF position, int pageNumber, string label)
        {
            // Coordinates are floored to a multiple of 10 points. For example, 123.7 becomes 120,
            // so small position differences produce the same identifier.
            var left = (int)(position.X - position.X % 10);
            var bottom = (int)(position.Y - position.Y % 10);

            // The identifier combines page, rounded left, rounded bottom and label. Equal inputs
            // always give the same hash.
            return ComputeIdentifierHash($"{pageNumber}-{left}-{bottom}-{label}");
        }

        /// <summary>
        /// Removes the quotas in the given string and unescapes its special characters.
        /// </summary>
        /// <param name="escapedString">The escaped string.</param>
        /// <returns>String without centered quotas and unescaped special characters.</returns>
        [NotNull]
        protected static string Unescape([NotNull] string escapedString) =>
            escapedString.Trim('"').Replace("\\\\", ",");

        /// <summary>
        /// Computes a hash from the given identifier.
        /// </summary>
        /// <param name="identifier">The identifier string used to compute the hash.</param>
        /// <returns>A hash string computed from the given identifier.</returns>
        [NotNull]
        protected static string ComputeIdentifierHash([NotNull] string identifier)
        {
            LOGGER.Debug("      Computing identifier hash from string \"" + identifier + "\"...");

            // This is not a security context, hence an insecure MD5 hash function is acceptable.
#pragma warning disable CA5351
            using var md5 = MD5.Create();
            var inputBytes = Encoding.UTF8.GetBytes(identifier);
            var hashBytes = md5.ComputeHash(inputBytes);
            var builder = new StringBuilder();

            // Each byte is written as two uppercase hex digits, so the MD5 result is always a 32
            // character string.
            for (var i = 0; i < hashBytes.Length; i++)
            {
                builder.Append(hashBytes[i].ToString("X2"));
            }
            var result = builder.ToString();
            LOGGER.Debug("        Resulting identifier is \"" + result + "\".");

            return result;
#pragma warning restore CA5351
        }
    }
}
