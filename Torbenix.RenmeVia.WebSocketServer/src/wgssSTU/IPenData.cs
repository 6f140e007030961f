/*
 * COM interface for one pen sample from the tablet, with the read-only members rdy, sw, pressure,
 * x and y.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace wgssSTU
{
    [ComImport]
    [TypeIdentifier]
    [Guid("20003BCE-8DD9-43AD-819B-F746171CA1EC")]
    public interface IPenData
    {
        [DispId(3329)]
        bool rdy
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(3329)]
            get;
        }

        [DispId(3330)]
        byte sw
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(3330)]
            get;
        }

        /// <summary>
        /// Raw unsigned 16-bit value. Datas.PenData holds pressure as a float and positions as
        /// doubles in points, so moving values from here into PenData changes their types.
        /// </summary>
        [DispId(3331)]
        ushort pressure
        {
            [DispId(3331)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }

        [DispId(3332)]
        ushort x
        {
            [DispId(3332)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }

        [DispId(3333)]
        ushort y
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(3333)]
            get;
        }
    }
}
