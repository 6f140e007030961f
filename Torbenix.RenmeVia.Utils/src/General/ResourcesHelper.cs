using System.IO;
using System.Reflection;


namespace Torbenix.RenmeVia.Utils.General
{
    /// <summary>
    /// Collection of utility methods.
    /// </summary>
    public class ResourcesHelper
    {
        /// <summary>
        /// Extracts a binary data portion from an embedded resource for further processing.
        /// </summary>
        /// <param name="filename">File name of the resource.</param>
        /// <returns>Binary data of the resource.</returns>
        public static byte[] ExtractResource(string filename)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(filename))
            {
                if (stream == null)
                {
                    // Returns null, not an exception, when no resource has that name. The name
                    // must be the full manifest name, namespace included.
                    return null;
                }

                byte[] data = new byte[stream.Length];
                // One Read call is assumed to fill the whole buffer.
                stream.Read(data, 0, data.Length);
                return data;
            }
        }
    }
}
