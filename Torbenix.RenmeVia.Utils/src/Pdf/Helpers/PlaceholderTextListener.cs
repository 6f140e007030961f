using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using iTextSharp.text.pdf.parser;

namespace Torbenix.RenmeVia.Utils.Pdf.Helpers
{
    /// <summary>
    /// Base of the placeholder strategies: joins the text chunks of a text block in content order into one string and
    /// keeps the baseline start of each of its characters, so that a placeholder split over several chunks is found
    /// whole and placed where its first character is. Chunks are joined by a space unless the next one starts right
    /// where the last one ended on the same line.
    /// </summary>
    public abstract class PlaceholderTextListener : IRenderListener
    {
        private readonly StringBuilder _text = new StringBuilder();
        private readonly List<PointF> _positions = new List<PointF>();
        private PointF _lastEnd;
        private float _lastHeight;

        public void BeginTextBlock()
        {
            _text.Clear();
            _positions.Clear();
        }

        public void RenderText(TextRenderInfo renderInfo)
        {
            Vector start = renderInfo.GetBaseline().GetStartPoint();
            float height = renderInfo.GetAscentLine().GetStartPoint()[Vector.I2] - renderInfo.GetDescentLine().GetStartPoint()[Vector.I2];
            float tolerance = Math.Max(height, _lastHeight) * 0.15f;
            if (_text.Length > 0 && (Math.Abs(start[Vector.I2] - _lastEnd.Y) > tolerance || Math.Abs(start[Vector.I1] - _lastEnd.X) > tolerance))
            {
                _text.Append(' ');
                _positions.Add(_lastEnd);
            }

            foreach (TextRenderInfo character in renderInfo.GetCharacterRenderInfos())
            {
                Vector position = character.GetBaseline().GetStartPoint();
                _text.Append(character.GetText());
                for (int i = 0; i < character.GetText().Length; i++)
                {
                    _positions.Add(new PointF(position[Vector.I1], position[Vector.I2]));
                }
            }

            Vector end = renderInfo.GetBaseline().GetEndPoint();
            _lastEnd = new PointF(end[Vector.I1], end[Vector.I2]);
            _lastHeight = height;
        }

        public void EndTextBlock()
        {
            ProcessText(_text.ToString(), _positions);
        }

        public void RenderImage(ImageRenderInfo renderInfo)
        {
        }

        /// <summary>
        /// Handles the text of a block; <paramref name="positions"/> holds the baseline start of each of its characters.
        /// </summary>
        protected abstract void ProcessText(string text, IList<PointF> positions);
    }
}
