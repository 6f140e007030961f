namespace Torbenix.RenmeVia.Utils.Pdf.Models.Embedding.DataFields
{
  /// <summary>
  /// <para>
  /// Since different backends implement their own handling for data to merge into forms, we need a way to generalize
  /// what this model handles to later be able to reference the same concept in different backends. This is it: here,
  /// we generalized the data we acquire from the user.
  /// </para>
  /// </summary>
  public enum SignatureRelatedFieldType
  {
    Date,
    Location,
    LocationDate,
    Info
  }
}
