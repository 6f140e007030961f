/*
 * Plain data object whose fields share names with ICapability's properties, several of them
 * widened from ushort to int. It adds the screen size in points as doubles and a model name
 * string.
 */
namespace Torbenix.RenmeVia.WebSocketServer.WebSignature.Datas
{
    class ConnectResponseData
    {
        public byte MaxReportRate { get; set; }
        public int Resolution { get; set; }
        public int ScreenWidthPixels { get; set; }
        public int ScreenHeightPixels { get; set; }
        public double ScreenWidthPoints { get; set; }
        public double ScreenHeightPoints { get; set; }
        public int TabletMaxPressure { get; set; }
        public int TabletMaxX { get; set; }
        public int TabletMaxY { get; set; }
        public byte ZlibColorSupport { get; set; }
        public string ModelName { get; set; }
    }
}
