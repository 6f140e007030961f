// Stand-in for Ghostscript.NET's GhostscriptRasterizer: renders a page of a PDF to an image with the
// Ghostscript library the version info names (png16m device at the asked resolution).
using System;
using System.Drawing;
using System.Globalization;
using System.IO;

namespace Ghostscript.NET.Rasterizer
{
    public class GhostscriptRasterizer : IDisposable
    {
        private GhostscriptLibrary library;
        private string inputPath;

        /// <summary>Opens the PDF for rendering with the library; the library is loaded from its path either way.</summary>
        public void Open(Stream stream, GhostscriptVersionInfo versionInfo, bool dllFromMemory)
        {
            Close();
            library = new GhostscriptLibrary(versionInfo.DllPath);
            inputPath = Path.GetTempFileName();
            using (FileStream file = File.Create(inputPath))
            {
                stream.CopyTo(file);
            }
        }

        /// <summary>Renders the 1-based page at the resolution.</summary>
        public Image GetPage(int xDpi, int yDpi, int pageNumber)
        {
            string outputPath = Path.GetTempFileName();
            try
            {
                string page = pageNumber.ToString(CultureInfo.InvariantCulture);
                int code = library.Run(new[]
                {
                    "gs", "-q", "-dSAFER", "-dBATCH", "-dNOPAUSE", "-sDEVICE=png16m", "-dTextAlphaBits=4", "-dGraphicsAlphaBits=4",
                    string.Format(CultureInfo.InvariantCulture, "-r{0}x{1}", xDpi, yDpi), "-dFirstPage=" + page, "-dLastPage=" + page,
                    "-sOutputFile=" + outputPath, inputPath
                });
                byte[] png = File.ReadAllBytes(outputPath);
                if (code != 0 || png.Length == 0)
                {
                    throw new InvalidOperationException($"Ghostscript rendered no page {pageNumber} (code {code}).");
                }

                // The image keeps reading from its stream, so the stream is left open.
                return Image.FromStream(new MemoryStream(png));
            }
            finally
            {
                File.Delete(outputPath);
            }
        }

        private void Close()
        {
            library?.Dispose();
            library = null;
            if (inputPath != null)
            {
                File.Delete(inputPath);
                inputPath = null;
            }
        }

        public void Dispose()
        {
            Close();
        }
    }
}
