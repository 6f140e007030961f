/*
 * COM interface for an error code together with its category and message text.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace wgssSTU
{
    /// <summary>
    /// DefaultMember makes value the default member, which matches its dispatch ID of 0, the
    /// standard COM ID for a default property.
    /// </summary>
    [DefaultMember("value")]
    [ComImport]
    [Guid("20001A79-3839-4E67-9855-075A7312AA0D")]
    [TypeIdentifier]
    public interface IErrorCode
    {
        [DispId(0)]
        int value
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(0)]
            get;
        }

        [DispId(7681)]
        string category
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(7681)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// Both strings are returned as BSTRs and marshalled into managed strings.
        /// </summary>
        [DispId(7682)]
        string message
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(7682)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
    }
}
