// Stand-in for Ghostscript.NET's GhostscriptLicense: the licences General.cs names when it looks for a library.
namespace Ghostscript.NET
{
    public enum GhostscriptLicense
    {
        GPL,
        AFPL
    }
}
