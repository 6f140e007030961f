/*
 * COM interface exposing a tablet status byte. The statusCode enum lists values 0 to 4 plus 255,
 * and all of them fit in a byte.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace wgssSTU
{
    [ComImport]
    [Guid("2000F706-6451-4F84-BA53-EA90D9BD52DB")]
    [TypeIdentifier]
    public interface IStatus
    {
        [DispId(2561)]
        byte statusCode
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(2561)]
            get;
        }
    }
}
