// Stand-in for Ghostscript.NET's GhostscriptLibraryNotInstalledException: thrown when no Ghostscript library is installed.
using System;

namespace Ghostscript.NET
{
    public class GhostscriptLibraryNotInstalledException : Exception
    {
        public GhostscriptLibraryNotInstalledException(string message) : base(message)
        {
        }
    }
}
