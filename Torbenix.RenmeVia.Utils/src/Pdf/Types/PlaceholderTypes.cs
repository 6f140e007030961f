/*
 * Provides a fixed list of seven placeholder types.
 */
namespace Torbenix.RenmeVia.Utils.Pdf.Types
{
    /// <summary>
    /// All builds a new array on every access, so a caller changing it affects no other caller.
    /// </summary>
    public static class PlaceholderTypes
    {
        /// <summary>
        /// All placeholder types known by the system.
        /// </summary>
        public static PlaceholderType[] All => new[]
        {
            PlaceholderType.Signature,
            PlaceholderType.Checkbox,
            PlaceholderType.Date,
            PlaceholderType.Location,
            PlaceholderType.LocationDate,
            PlaceholderType.SignatureInfo,
            PlaceholderType.Text
        };
    }
}
