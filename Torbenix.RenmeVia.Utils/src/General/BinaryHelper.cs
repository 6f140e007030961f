using System;

namespace Torbenix.RenmeVia.Utils.General
{
    /// <summary>
    /// Collection of utility methods.
    /// </summary>
    public class BinaryHelper
    {
        /// <summary>
        /// Checks if two byte arrays are equal, comparing blocks of 8 bytes at once where possible.
        /// </summary>
        /// <param name="first">The first combatant.</param>
        /// <param name="second">The second combatant.</param>
        /// <returns>True if both are equal, otherwise false.</returns>
        public static bool AreBinariesEqual(byte[] first, byte[] second)
        {
            if (first == null && second == null)
                return true;
            if (first == null || second == null)
                return false;
            if (first.Length != second.Length)
                return false;

            // For example, a length of 13 compares one 8-byte block and then 5 single bytes.
            var first8ByteComparableLength = first.Length - (first.Length % 8);

            for (int i = 0; i < first8ByteComparableLength; i = i + 8)
            {
                // Both arrays use the same machine byte order, so comparing Int64 values is the
                // same as comparing bytes.
                if (BitConverter.ToInt64(first, i) != BitConverter.ToInt64(second, i))
                    return false;
            }

            for (int i = first8ByteComparableLength; i < first.Length; i++)
            {
                if (first[i] != second[i])
                    return false;
            }

            return true;
        }
    }
}
