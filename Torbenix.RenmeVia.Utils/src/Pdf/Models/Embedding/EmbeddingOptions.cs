namespace Torbenix.RenmeVia.Utils.Pdf.Models.Embedding
{
    /// <summary>
    /// Options for embedding fields into a PDF. Default and DoNotSignDocument return a new instance
    /// on each access, so changing one never affects other callers.
    /// </summary>
    public class EmbeddingOptions
    {
        public static EmbeddingOptions Default => new EmbeddingOptions();
        public static EmbeddingOptions DoNotSignDocument => new EmbeddingOptions { SignDocument = false };
        public bool UseSignatureTextInsteadOfStrokes { get; set; }
        public bool UseSignatureImageInsteadOfStrokes { get; set; }
        public bool SaveSignatureImagesAsDocumentParameters { get; set; }
        public bool EmbedBiometrics { get; set; } = true;
        public bool SignDocument { get; set; } = true;

        /// <summary>
        /// This option will prevent the embedding from changing PDF/A conform documents to not-PDF/A exchange.
        /// </summary>
        public bool PreservePdfAConformity { get; set; } = true;
    }
}
