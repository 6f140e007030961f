/*
 * Flags selecting the optional stages; 0x5 selects first-name-any plus transliteration.
 */
using System;

namespace Torbenix.RenmeVia.Utils.Comparators.Enums
{
    [Flags]
    public enum ComparatorConfig
    {
        FirstnameanyComparator = 0x1,
        FirstnameonlyComparator = 0x2,
        TransliteratorComparator = 0x4
    }
}
