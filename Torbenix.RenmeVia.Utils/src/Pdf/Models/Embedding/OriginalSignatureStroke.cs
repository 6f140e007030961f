using Newtonsoft.Json;

using System.Collections.Generic;

namespace Torbenix.RenmeVia.Utils.Pdf.Models.Embedding
{
    /// <summary>
    /// One stroke as read from JSON keys X, Y, T and Z. X and Y are read pairwise by index. T and Z
    /// may be null or shorter.
    /// </summary>
    public class OriginalSignatureStroke
    {
        /// <summary>
        /// Gets or sets the X coordinates.
        /// </summary>
        /// <value>The X.</value>
        [JsonProperty("X")]
        public IList<float> XValues { get; set; }

        /// <summary>
        /// Gets or sets the Y coordinates.
        /// </summary>
        /// <value>The Y.</value>
        [JsonProperty("Y")]
        public IList<float> YValues { get; set; }

        /// <summary>
        /// Gets or sets the T coordinates.
        /// </summary>
        /// <value>The T.</value>
        [JsonProperty("T")]
        public IList<float> TValues { get; set; }

        /// <summary>
        /// Gets or sets the Z coordinates.
        /// </summary>
        /// <value>The Z.</value>
        [JsonProperty("Z")]
        public IList<float> ZValues { get; set; }
    }
}
