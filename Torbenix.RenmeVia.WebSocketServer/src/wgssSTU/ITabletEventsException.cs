/*
 * COM interface passed to report-exception handlers. Its only member, getException, takes no
 * arguments and returns nothing.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace wgssSTU
{
    [Guid("20005380-DA13-492A-A97F-EE5811B49B1C")]
    [TypeIdentifier]
    [ComImport]
    public interface ITabletEventsException
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(7425)]
        void getException();
    }
}
