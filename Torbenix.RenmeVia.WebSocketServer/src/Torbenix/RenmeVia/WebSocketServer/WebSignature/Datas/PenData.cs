namespace Torbenix.RenmeVia.WebSocketServer.WebSignature.Datas
{
    /// <summary>
    /// Holds the data of a pen point
    /// </summary>
    public class PenData
    {
        /// <summary>
        /// Pen pressure
        /// </summary>
        public float Pressure { get; set; }
        /// <summary>
        /// Indicates if the pen is pressed or was lifted
        /// </summary>
        public bool Pen { get; set; }
        /// <summary>
        /// Indicates if the pen touches the tablet
        /// </summary>
        public bool Writing { get; set; }
        /// <summary>
        /// X position of the pen on the tablet surface [pt]
        /// </summary>
        public double X { get; set; }
        /// <summary>
        /// Y position of the pen on the tablet surface [pt]
        /// </summary>
        public double Y { get; set; }
        /// <summary>
        /// Timestamp
        /// </summary>
        public long Time { get; set; }
    }

    
}
