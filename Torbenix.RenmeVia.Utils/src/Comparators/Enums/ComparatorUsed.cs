/*
 * The stage that matched a name; NotMatch is zero, so new models start unmatched.
 */
namespace Torbenix.RenmeVia.Utils.Comparators.Enums
{
    public enum ComparatorUsed
    {
        NotMatch = 0x0,
        MatchExact = 0x1,
        NormalizeComparator = 0x2,
        TransliteratorComparator = 0x3,
        FirstnameonlyComparator = 0x4,
        FirstnameanyComparator = 0x5
    }
}
