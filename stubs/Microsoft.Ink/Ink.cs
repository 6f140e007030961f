// Stand-in for Microsoft.Ink, the Tablet PC ink library (Windows only, not served here). It declares only the
// members Embedding calls: an Ink keeps its strokes (integer points), each stroke's extended properties and
// drawing attributes, and Save writes them out.
//
// Save(PersistenceFormat.InkSerializedFormat) writes this stand-in's own binary layout, not Microsoft's ISF.
// All numbers little-endian (BinaryWriter):
//   "TINK" (4 ASCII bytes), int32 version (1), int32 stroke count, then per stroke:
//     int32 colour (ARGB), float width, byte flags (1 FitToCurve, 2 IgnorePressure, 4 AntiAliased), byte pen tip,
//     int32 point count, per point int32 x, int32 y,
//     int32 extended property count, per property 16 bytes Guid (Guid.ToByteArray) and the value as a double,
//     in the order the properties were added.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Microsoft.Ink
{
    public enum PersistenceFormat
    {
        InkSerializedFormat
    }

    public enum PenTip
    {
        Ball
    }

    public class DrawingAttributes
    {
        public DrawingAttributes(Color color)
        {
            Color = color;
        }

        public Color Color { get; set; }
        public float Width { get; set; }
        public bool FitToCurve { get; set; }
        public bool IgnorePressure { get; set; }
        public bool AntiAliased { get; set; }
        public PenTip PenTip { get; set; }

        internal DrawingAttributes Clone() => (DrawingAttributes)MemberwiseClone();
    }

    public class ExtendedProperties
    {
        internal readonly List<KeyValuePair<Guid, object>> Items = new List<KeyValuePair<Guid, object>>();

        public void Add(Guid id, object data) => Items.Add(new KeyValuePair<Guid, object>(id, data));
    }

    public class Stroke
    {
        internal Point[] Points;
        internal DrawingAttributes DrawingAttributes = new DrawingAttributes(Color.Black);

        internal Stroke(Point[] points)
        {
            Points = (Point[])points.Clone();
        }

        public ExtendedProperties ExtendedProperties { get; } = new ExtendedProperties();
    }

    public class Strokes
    {
        internal readonly List<Stroke> Items = new List<Stroke>();

        public Stroke this[int index] => Items[index];

        public void ModifyDrawingAttributes(DrawingAttributes da)
        {
            foreach (var stroke in Items)
                stroke.DrawingAttributes = da.Clone();
        }

        // The smallest rectangle holding every point of the strokes (the pen width is not added).
        public Rectangle GetBoundingBox()
        {
            var points = Items.SelectMany(s => s.Points).ToList();
            if (points.Count == 0)
                return Rectangle.Empty;
            int left = points.Min(p => p.X), top = points.Min(p => p.Y);
            return Rectangle.FromLTRB(left, top, points.Max(p => p.X), points.Max(p => p.Y));
        }
    }

    public class Ink
    {
        public Strokes Strokes { get; } = new Strokes();

        public Stroke CreateStroke(Point[] points)
        {
            var stroke = new Stroke(points);
            Strokes.Items.Add(stroke);
            return stroke;
        }

        // Adds copies of the strokes (with their properties and attributes), scaled and moved so that
        // their bounding box fills the rectangle.
        public void AddStrokesAtRectangle(Strokes strokes, Rectangle destinationRectangle)
        {
            Rectangle from = strokes.GetBoundingBox();
            double sx = from.Width == 0 ? 1 : (double)destinationRectangle.Width / from.Width;
            double sy = from.Height == 0 ? 1 : (double)destinationRectangle.Height / from.Height;
            foreach (var source in strokes.Items)
            {
                var points = source.Points.Select(p => new Point(
                    destinationRectangle.X + (int)Math.Round((p.X - from.X) * sx),
                    destinationRectangle.Y + (int)Math.Round((p.Y - from.Y) * sy))).ToArray();
                var copy = CreateStroke(points);
                copy.DrawingAttributes = source.DrawingAttributes.Clone();
                copy.ExtendedProperties.Items.AddRange(source.ExtendedProperties.Items);
            }
        }

        public byte[] Save(PersistenceFormat p)
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream))
                {
                    writer.Write(Encoding.ASCII.GetBytes("TINK"));
                    writer.Write(1);
                    writer.Write(Strokes.Items.Count);
                    foreach (var stroke in Strokes.Items)
                    {
                        var da = stroke.DrawingAttributes;
                        writer.Write(da.Color.ToArgb());
                        writer.Write(da.Width);
                        writer.Write((byte)((da.FitToCurve ? 1 : 0) | (da.IgnorePressure ? 2 : 0) | (da.AntiAliased ? 4 : 0)));
                        writer.Write((byte)da.PenTip);
                        writer.Write(stroke.Points.Length);
                        foreach (var point in stroke.Points)
                        {
                            writer.Write(point.X);
                            writer.Write(point.Y);
                        }
                        writer.Write(stroke.ExtendedProperties.Items.Count);
                        foreach (var property in stroke.ExtendedProperties.Items)
                        {
                            writer.Write(property.Key.ToByteArray());
                            writer.Write(Convert.ToDouble(property.Value, CultureInfo.InvariantCulture));
                        }
                    }
                }
                return stream.ToArray();
            }
        }
    }
}
