/*
 * COM interface for a tablet's capability values. ComImport and TypeIdentifier make the runtime
 * treat it as equivalent to any other declaration with this GUID. Each read-only property is bound
 * to the dispatch ID given in its DispId attribute. The InternalCall getters have no managed body,
 * so each call goes to the COM object.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace wgssSTU
{
    [ComImport]
    [TypeIdentifier]
    [Guid("200028BD-1A2E-4C77-BEBB-EBEF8989EFEA")]
    public interface ICapability
    {
        [DispId(3073)]
        ushort tabletMaxX
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(3073)]
            get;
        }

        [DispId(3074)]
        ushort tabletMaxY
        {
            [DispId(3074)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }

        [DispId(3075)]
        ushort tabletMaxPressure
        {
            [DispId(3075)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }

        [DispId(3076)]
        ushort screenWidth
        {
            [DispId(3076)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }

        [DispId(3077)]
        ushort screenHeight
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(3077)]
            get;
        }

        /// <summary>
        /// maxReportRate and zlibColorSupport are bytes; every other value in this interface is a
        /// ushort.
        /// </summary>
        [DispId(3078)]
        byte maxReportRate
        {
            [DispId(3078)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }

        [DispId(3079)]
        ushort resolution
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(3079)]
            get;
        }

        [DispId(3080)]
        byte zlibColorSupport
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(3080)]
            get;
        }
    }
}
