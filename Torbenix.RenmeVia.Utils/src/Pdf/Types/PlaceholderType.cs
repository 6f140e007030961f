/*
 * Placeholder kinds numbered 0 to 7 explicitly, so reordering the members keeps their values.
 */
namespace Torbenix.RenmeVia.Utils.Pdf.Types
{
  public enum PlaceholderType
  {
    Signature = 0,
    Date = 1,
    Location = 2,
    LocationDate = 3,
    ContactPicker = 4,
    Checkbox = 5,
    Text = 6,
    SignatureInfo = 7
  }
}
