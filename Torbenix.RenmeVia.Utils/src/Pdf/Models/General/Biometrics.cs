using JetBrains.Annotations;
using System;
using System.Drawing;
using System.Globalization;
using iTextSharp.text.pdf;

namespace Torbenix.RenmeVia.Utils.Pdf.Models.General
{
    /// <summary>
    /// Encapsulation of the biometric information.
    /// </summary>
    public class Biometrics : PdfSignatureAppearance.ISignatureEvent
    {
        /// <summary>
        /// String character used to separate the two position values.
        /// </summary>
        private const char PLACEHOLDER_STRING_SEPARATOR = ';';

        /// <summary>
        /// PdfName key for the signature device value.
        /// </summary>
        public const string DICT_KEY_SIGNATUREDEVICE = "SignatureDevice";

        /// <summary>
        /// PdfName key for the encrypted biometrics.
        /// </summary>
        public const string DICT_KEY_BIOMETRICS = "Biometrics";

        /// <summary>
        /// PdfName key for the session key.
        /// </summary>
        public const string DICT_KEY_SESSIONKEY = "SessionKey";

        /// <summary>
        /// PdfName key for the placeholder position.
        /// </summary>
        public const string DICT_KEY_PLACEHOLDERPOSITION = "PlaceholderPosition";

        /// <summary>
        /// The identifier of the signature device used to capture the biometrics.
        /// </summary>
        private readonly string _signatureDevice;

        /// <summary>
        /// The encrypted biometrics and document hash.
        /// </summary>
        private readonly string _encryptedBiometricsAndDocumentHash;

        /// <summary>
        /// The AES session key encrypted with the server's public RSA key.
        /// </summary>
        private readonly string _encryptedSessionKey;

        /// <summary>
        /// The position of the placeholder within the PDF document.
        /// </summary>
        private readonly string _placeholderPosition;

        private static readonly Common.Logging.ILog LOGGER = Common.Logging.LogManager.GetLogger<Biometrics>();

        /// <summary>
        /// Cultural info for the NumberFormat of placeholders. This may be different than CultureInfo.CurrentCulture. 
        /// </summary>
        private static readonly CultureInfo PLACEHOLDER_POSITION_CULTURE = CultureInfo.InvariantCulture;

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="signatureDevice">The signature device identifier string.</param>
        /// <param name="encryptedBiometricsAndDocumentHash">The encrypted biometrics and document hash.</param>
        /// <param name="encryptedSessionKey">The encrypted session key.</param>
        /// <param name="placeholderPosition">The optional signature placeholder position.</param>
        public Biometrics(string signatureDevice, string encryptedBiometricsAndDocumentHash, string encryptedSessionKey, PointF? placeholderPosition)
        {
            _signatureDevice = signatureDevice;
            _encryptedBiometricsAndDocumentHash = encryptedBiometricsAndDocumentHash;
            _encryptedSessionKey = encryptedSessionKey;
            // Without a position the stored string stays null.
            _placeholderPosition = placeholderPosition.HasValue ? SerializePlaceholderPosition(placeholderPosition.Value) : null;
        }

        /// <summary>
        /// Serializes the position of a signature placeholder to a string.
        /// </summary>
        /// <param name="position">The position as PointF object.</param>
        /// <param name="roundIt">Specifiy if we want to round the position to the next lower 10 value.</param>
        /// <returns>Invariant culture serialization of the position.</returns>
        public static string SerializePlaceholderPosition(PointF position, bool roundIt = false)
        {
            // The invariant culture is used so the decimal separator is always "." and cannot
            // clash with the ";" that separates the two values.
            if (!roundIt) return $"{position.X.ToString(PLACEHOLDER_POSITION_CULTURE)}{PLACEHOLDER_STRING_SEPARATOR}{position.Y.ToString(PLACEHOLDER_POSITION_CULTURE)}";

            // compute nice position which rounds values to the next smallest value that is evenly divisible by 10
            var roundedPosition = new Point((int)(position.X - (position.X % 10)), (int)(position.Y - (position.Y % 10)));
            return $"{roundedPosition.X.ToString(PLACEHOLDER_POSITION_CULTURE)}{PLACEHOLDER_STRING_SEPARATOR}{roundedPosition.Y.ToString(PLACEHOLDER_POSITION_CULTURE)}";
        }

        /// <summary>
        /// Deserializes the position of a signature placeholder from a string.
        /// </summary>
        /// <param name="positionString">The string with the serialized position.</param>
        /// <returns>PointF object of the position.</returns>
        /// <exception cref="FormatException">If the format of the provided position is invalid.</exception>
        public static PointF DeserializePlaceholderPosition(string positionString)
        {
            try
            {
                // Text without a ";" fails on strings[1], and the resulting exception is logged
                // and rethrown unchanged. Extra segments after the second are ignored.
                var strings = positionString.Split(PLACEHOLDER_STRING_SEPARATOR);
                // NumberStyles.Any also accepts signs, thousands separators and currency symbols
                // around the numbers.
                return new PointF(float.Parse(strings[0], NumberStyles.Any, PLACEHOLDER_POSITION_CULTURE), float.Parse(strings[1], NumberStyles.Any, PLACEHOLDER_POSITION_CULTURE));
            }
            catch
            {
                LOGGER.Error($"Exception when trying to deserialize placeholder position \"{positionString}\" to two invariant culture float values with \"{PLACEHOLDER_STRING_SEPARATOR}\" as values separator and \"{PLACEHOLDER_POSITION_CULTURE.NumberFormat.NumberDecimalSeparator}\" as decimal separator!");
                throw;
            }
        }

        /// <summary>
        /// Appends the signature device, the encrypted biometrics and the session key to the signature.
        /// </summary>
        /// <param name="sig">The signature to modify</param>
        public void GetSignatureDictionary(PdfDictionary sig)
        {
            // for all three strings we don't do any further convertions of the encrypted RSA bytes
            // because these bytes should already be ascii encoded base64
            sig.Put(new PdfName(DICT_KEY_SIGNATUREDEVICE), new PdfString(_signatureDevice));
            sig.Put(new PdfName(DICT_KEY_BIOMETRICS), new PdfString(_encryptedBiometricsAndDocumentHash));
            sig.Put(new PdfName(DICT_KEY_SESSIONKEY), new PdfString(_encryptedSessionKey));
            // The position is written even when it is null.
            sig.Put(new PdfName(DICT_KEY_PLACEHOLDERPOSITION), new PdfString(_placeholderPosition));
        }
    }
}
