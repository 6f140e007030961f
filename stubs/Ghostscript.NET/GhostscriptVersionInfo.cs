// Stand-in for Ghostscript.NET's GhostscriptVersionInfo: names the Ghostscript library to load. The installed
// version is looked for as Debian installs it (libgs.so.<n> in the library directories), its version and licence
// read from the library itself (gsapi_revision).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Ghostscript.NET
{
    public class GhostscriptVersionInfo
    {
        private static readonly string[] LibraryDirectories = { "/usr/lib", "/usr/lib64", "/usr/local/lib" };

        public GhostscriptVersionInfo(Version version, string dllPath, string libPath, GhostscriptLicense licenseType)
        {
            // Only the library's path is needed to load it; version, lib path and licence just describe it.
            DllPath = dllPath;
        }

        public string DllPath { get; }

        public static GhostscriptVersionInfo GetLastInstalledVersion(GhostscriptLicense licenseType, GhostscriptLicense licenseTypeFallback)
        {
            List<string> directories = LibraryDirectories.Where(Directory.Exists).ToList();
            directories.AddRange(Directory.GetDirectories("/usr/lib", "*-linux-gnu"));
            GhostscriptVersionInfo last = null;
            int lastRevision = -1;
            foreach (string path in directories.SelectMany(d => Directory.GetFiles(d, "libgs.so.*")))
            {
                if (!Regex.IsMatch(Path.GetFileName(path), @"^libgs\.so\.\d+$"))
                {
                    continue;
                }

                GhostscriptLibrary.GetRevision(path, out string product, out int revision);
                GhostscriptLicense license = product.StartsWith("AFPL") ? GhostscriptLicense.AFPL : GhostscriptLicense.GPL;
                if ((license == licenseType || license == licenseTypeFallback) && revision > lastRevision)
                {
                    // A revision such as 9561 is version 9.56.1, 10000 is 10.0.0.
                    Version version = new Version(revision / 1000, revision / 10 % 100, revision % 10);
                    last = new GhostscriptVersionInfo(version, path, string.Empty, license);
                    lastRevision = revision;
                }
            }

            return last ?? throw new GhostscriptLibraryNotInstalledException(
                $"No {licenseType} or {licenseTypeFallback} Ghostscript library (libgs.so.<n>) is installed.");
        }
    }
}
