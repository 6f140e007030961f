using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using Torbenix.RenmeVia.Utils.Pdf.Models.Parsing;

namespace Torbenix.RenmeVia.Utils.Pdf.Helpers
{
    /// <summary>
    /// Finds the placeholders "{ID,…}" of the given parsing identifiers in a page's text, each with the baseline start
    /// of its opening bracket. A placeholder runs to the first closing bracket; one left open (no "}" before the next
    /// "{" or the end of the text) is taken as it stands, so that parsing it reports the malformed placeholder.
    /// </summary>
    public class AdvancedPlaceholderStrategy : PlaceholderTextListener
    {
        private readonly Regex _start;

        public AdvancedPlaceholderStrategy(IEnumerable<string> identifiers)
        {
            // Longer identifiers first, so that "LD" is not read as "L".
            _start = new Regex(@"\{\s*(" + string.Join("|", identifiers.OrderByDescending(i => i.Length).Select(Regex.Escape)) + @")\s*,");
        }

        internal List<RawPlaceholder> PlaceholdersFound { get; } = new List<RawPlaceholder>();

        protected override void ProcessText(string text, IList<PointF> positions)
        {
            foreach (Match match in _start.Matches(text))
            {
                int close = text.IndexOf('}', match.Index);
                int next = text.IndexOf('{', match.Index + 1);
                int end = close >= 0 && (next < 0 || close < next) ? close + 1 : next >= 0 ? next : text.Length;

                PlaceholdersFound.Add(new RawPlaceholder(positions[match.Index], match.Value) { Text = text.Substring(match.Index, end - match.Index).Trim() });
            }
        }
    }
}
