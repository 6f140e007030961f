/*
 * COM interface describing a USB device: its vendor and product IDs, its device release number and
 * two file name strings.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace wgssSTU
{
    [TypeIdentifier]
    [Guid("20006935-F639-4B1E-845F-5B6A6E590E7F")]
    [ComImport]
    public interface IUsbDevice
    {
        /// <summary>
        /// idVendor and idProduct are the 16-bit identifiers taken from the USB device descriptor.
        /// </summary>
        [DispId(2049)]
        ushort idVendor
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(2049)]
            get;
        }

        [DispId(2050)]
        ushort idProduct
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(2050)]
            get;
        }

        /// <summary>
        /// In USB descriptors bcdDevice is binary-coded decimal, so a release of 2.10 reads as
        /// 0x0210.
        /// </summary>
        [DispId(2051)]
        ushort bcdDevice
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(2051)]
            get;
        }

        /// <summary>
        /// Both file names are returned as BSTRs and marshalled into managed strings.
        /// </summary>
        [DispId(2052)]
        string fileName
        {
            [DispId(2052)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }

        [DispId(2053)]
        string bulkFileName
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(2053)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
    }
}
