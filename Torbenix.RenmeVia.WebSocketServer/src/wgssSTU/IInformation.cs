/*
 * COM interface describing a tablet: its model name, firmware major and minor numbers, and secure
 * IC fields. Each field is read through a getter bound to its dispatch ID.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace wgssSTU
{
    [ComImport]
    [TypeIdentifier]
    [Guid("200021D5-E224-4C70-A8CB-A62E90183DA9")]
    public interface IInformation
    {
        /// <summary>
        /// Returned as a BSTR and marshalled into a managed string.
        /// </summary>
        [DispId(2817)]
        string modelName
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(2817)]
            get;
        }

        [DispId(2818)]
        byte firmwareMajorVersion
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(2818)]
            get;
        }

        [DispId(2819)]
        byte firmwareMinorVersion
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(2819)]
            get;
        }

        [DispId(2820)]
        byte secureIc
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(2820)]
            get;
        }

        /// <summary>
        /// The only 32-bit value here; the other numeric fields are single bytes.
        /// </summary>
        [DispId(2821)]
        uint secureIcVersion
        {
            [DispId(2821)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }
    }
}
