/*
 * COM interface that pairs two IPenData samples, penData1 and penData2, each marshalled as a COM
 * interface pointer. It is the argument of ITabletEvents2_onPenDataEncryptedEventHandler.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace wgssSTU
{
    [ComImport]
    [Guid("20007929-8A2A-49DF-8B6D-38B71F8991AB")]
    [TypeIdentifier]
    public interface IPenDataEncrypted
    {
        [DispId(3842)]
        IPenData penData1
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(3842)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        [DispId(3843)]
        IPenData penData2
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            [DispId(3843)]
            get;
        }
    }
}
