/*
 * Declares IdenitySex with Male, Female and an Unknown fallback.
 */
namespace Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.ATrust
{
  public enum IdenitySex
  {
    Male,
    Female,
    Unknown
  }
}
