/*
 * Holds optional PDF permission flags and two passwords, and HasNonNullValues reports whether any
 * of them is actually set.
 */
namespace Torbenix.RenmeVia.Utils.Pdf.Models.General
{
    /// <summary>
    /// Represents options to encrypt and decrypt PDFs
    /// </summary>
    public class PdfPermissions
    {
        /// <summary>
        /// Each flag is nullable: null means unset, while an explicit false still counts as set in
        /// HasNonNullValues.
        /// </summary>
        public bool? AllowAssembly { get; set; }
        public bool? AllowCopy { get; set; }
        public bool? AllowDegradedPrinting { get; set; }
        public bool? AllowFillIn { get; set; }
        public bool? AllowModifyAnnotations { get; set; }
        public bool? AllowModifyContents { get; set; }
        public bool? AllowPrinting { get; set; }
        public bool? AllowScreenreaders { get; set; }

        /// <summary>
        /// An empty string counts the same as null here, so HasNonNullValues stays false for ""
        /// passwords.
        /// </summary>
        public string DocumentOpenPassword { get; set; }
        public string PermissionsPassword { get; set; }

        /// <summary>
        /// Indicates if this instance has any non null values (and therefore permissions)
        /// </summary>
        public bool HasNonNullValues =>
            AllowAssembly != null
            || AllowCopy != null
            || AllowDegradedPrinting != null
            || AllowFillIn != null
            || AllowModifyAnnotations != null
            || AllowModifyContents != null
            || AllowPrinting != null
            || AllowScreenreaders != null
            || !string.IsNullOrEmpty(DocumentOpenPassword)
            || !string.IsNullOrEmpty(PermissionsPassword);
    }
}
