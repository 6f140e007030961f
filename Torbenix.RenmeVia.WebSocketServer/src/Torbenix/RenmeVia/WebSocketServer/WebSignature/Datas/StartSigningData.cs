/*
 * Plain data object describing one signing request. It holds the signature configuration id and
 * label, the page number and page size, the image and signature offsets, the signature area size,
 * an image string and two flags.
 */
namespace Torbenix.RenmeVia.WebSocketServer.WebSignature.Datas
{
    class StartSigningData
    {
        public string SignatureConfigurationGuid { get; set; }
        public string SignatureLabel { get; set; }
        public int PageNumber { get; set; }
        /// <summary>
        /// Every size and offset from here on is a float measured in points.
        /// </summary>
        public float PageWidthPoints { get; set; }
        public float PageHeightPoints { get; set; }
        public float ImageOffsetPointsX { get; set; }
        public float ImageOffsetPointsY { get; set; }
        public float SignatureOffsetPointsX { get; set; }
        public float SignatureOffsetPointsY { get; set; }
        public float SignatureWidthPoints { get; set; }
        public float SignatureHeightPoints { get; set; }
        public string DisplayImage { get; set; }
        public bool RotateActiveSignatureImage { get; set; }
        public bool SignatureRequired { get; set; }
    }
}
