/*
 * Tablet status values: Ready is 0, the next four count up to 4, and SystemReset is pinned at 255.
 */
using System.Runtime.InteropServices;

namespace wgssSTU
{
    [TypeIdentifier("20007867-2524-410F-A904-CF6A6A976D89", "wgssSTU.statusCode")]
    public enum statusCode
    {
        StatusCode_Ready = 0,

        StatusCode_Image,

        StatusCode_Capture,

        StatusCode_Calculation,

        StatusCode_Image_Boot,

        StatusCode_SystemReset = 255
    }
}
