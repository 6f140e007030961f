/*
 * Declares form field kinds, with Other as a catch-all, and CheckboxGroupModus.
 */
namespace Torbenix.RenmeVia.Utils.Pdf.Models.General
{
  public enum AcroFieldType
  {
    Text,
    Checkbox,
    RadioButton,
    List,
    Signature,
    Other
  }

  public enum CheckboxGroupModus
  {
    E,
    N
  }
}
