using System.Text.RegularExpressions;

namespace System
{
    public static class RegexUtil
    {
        /// <summary>
        /// Gets the captured value of the first capturing parenthesis for the first match
        /// in the input string using a case-insensitive comparison or null.
        /// </summary>
        public static string MatchKey(this string input, string pattern)
        {
            // Only group 1 is returned, so a pattern without a capturing group yields an empty
            // string on a match, not null.
            var match = Regex.Match(input, pattern, RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>
        /// Determines whether a number has been formatted like a phone number.
        /// 7 is the shortest full phone number usually used (excluding extensions and local exchanges).
        /// </summary>
        public static bool IsPlausiblePhoneNumber(this string input)
        {
            if (String.IsNullOrWhiteSpace(input)) return false;
            // Remove all '+' at the beginning as well as any white space, brackets, slashes and dots
            var numbersOnly = Regex.Replace(input, @"^\+*|[\s()/\.]", string.Empty);
            // Digits only after stripping, at least 7 long; "+1 (555) 123.4567" reduces to
            // 15551234567 and passes, while a dash anywhere fails.
            return Regex.IsMatch(numbersOnly, @"^[0-9]+$") && numbersOnly.Length >= 7;
        }
    }
}
