using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;

namespace Torbenix.RenmeVia.Utils.Pdf.Helpers
{
    /// <summary>
    /// Finds every occurrence of a marker string in a page's text. Each is listed as "sequence,x,y": its number on
    /// the page (from 0) and the baseline start of its first character in whole points.
    /// </summary>
    public class SimplePlaceholderStrategy : PlaceholderTextListener
    {
        private readonly string _identifier;

        public SimplePlaceholderStrategy(string identifier)
        {
            _identifier = identifier;
        }

        public bool PlaceholdersFound => PlaceholderCoordinates.Count > 0;

        public ArrayList PlaceholderCoordinates { get; } = new ArrayList();

        protected override void ProcessText(string text, IList<PointF> positions)
        {
            for (int index = _identifier.Length == 0 ? -1 : text.IndexOf(_identifier, StringComparison.Ordinal); index >= 0; index = text.IndexOf(_identifier, index + _identifier.Length, StringComparison.Ordinal))
            {
                PointF position = positions[index];
                PlaceholderCoordinates.Add(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", PlaceholderCoordinates.Count, Math.Round(position.X), Math.Round(position.Y)));
            }
        }
    }
}
