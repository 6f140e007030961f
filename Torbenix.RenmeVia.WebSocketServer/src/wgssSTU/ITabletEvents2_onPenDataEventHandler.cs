/*
 * Delegate for pen data events, called with a single IPenData sample passed as a COM interface.
 */
using System.Runtime.InteropServices;

namespace wgssSTU
{
    [TypeIdentifier("20007867-2524-410F-A904-CF6A6A976D89", "wgssSTU.ITabletEvents2_onPenDataEventHandler")]
    public delegate void ITabletEvents2_onPenDataEventHandler(
        [In] [MarshalAs(UnmanagedType.Interface)] IPenData pPenData);
}
