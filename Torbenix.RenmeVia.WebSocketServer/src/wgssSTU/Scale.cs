/*
 * Scaling modes stretch, fit and clip, pinned to the values 0, 1 and 2.
 */
using System.Runtime.InteropServices;

namespace wgssSTU
{
    [TypeIdentifier("20007867-2524-410F-A904-CF6A6A976D89", "wgssSTU.Scale")]
    public enum Scale
    {
        Scale_Stretch = 0,

        Scale_Fit = 1,

        Scale_Clip = 2
    }
}
