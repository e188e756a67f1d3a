using System.Windows;
using System.Windows.Media;

namespace BetterScreenShot;

internal static class SketchGeometry
{
    /// <summary>
    /// A hand-drawn copy of the outline: the flattened path is resampled about every 6 px and the
    /// points follow a smoothed seeded wander of up to 0.8 + 0.4 × width, so the same seed draws the
    /// same lines.
    /// </summary>
    internal static Geometry Create(Geometry geometry, int seed, double width)
    {
        var random = new Random(seed);
        var wobble = 0.8 + width * 0.4;
        var offset = new Vector();
        var sketch = new StreamGeometry();
        using (var context = sketch.Open())
        {
            foreach (var figure in geometry.GetFlattenedPathGeometry(0.25, ToleranceType.Absolute).Figures)
            {
                var points = new List<Point> { figure.StartPoint };
                foreach (var segment in figure.Segments)
                {
                    if (segment is PolyLineSegment polyline) points.AddRange(polyline.Points);
                    else if (segment is LineSegment line) points.Add(line.Point);
                }
                if (figure.IsClosed) points.Add(figure.StartPoint);

                Point Jitter(Point point)
                {
                    offset = offset * 0.6 + new Vector(random.NextDouble() * 2 - 1, random.NextDouble() * 2 - 1) * wobble * 0.4;
                    return point + offset;
                }
                context.BeginFigure(Jitter(points[0]), false, false);
                for (var i = 1; i < points.Count; i++)
                {
                    var from = points[i - 1];
                    var step = points[i] - from;
                    var count = Math.Max(1, (int)Math.Ceiling(step.Length / 6));
                    for (var j = 1; j <= count; j++)
                        context.LineTo(Jitter(from + step * j / count), true, true);
                }
            }
        }
        sketch.Freeze();
        return sketch;
    }
}
