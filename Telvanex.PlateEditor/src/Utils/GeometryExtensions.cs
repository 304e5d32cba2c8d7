/*
 * Replays any WPF Geometry into a StreamGeometryContext so it can be merged into a stream geometry
 * being built. DrawGeometry turns the input into a PathGeometry when needed and passes each figure
 * to DrawFigure. DrawFigure starts the figure and copies every segment with the matching context
 * call, keeping the stroke and smooth-join flags.
 */
using System.Windows;
using System.Windows.Media;

namespace Telvanex.PlateEditor.Utils;

public static class GeometryExtensions
{
    public static void DrawGeometry(this StreamGeometryContext ctx, Geometry geo)
    {
        // Other geometries, such as ellipses or rectangles, are converted first because only
        // PathGeometry exposes figures and segments. An input that is already a PathGeometry is
        // used directly.
        PathGeometry pathGeo = geo as PathGeometry ?? PathGeometry.CreateFromGeometry(geo);

        foreach (PathFigure figure in pathGeo.Figures)
        {
            DrawFigure(ctx, figure);
        }
    }

    public static void DrawFigure(this StreamGeometryContext ctx, PathFigure figure)
    {
        // BeginFigure has to come before any segment call on the context. The fill and closed
        // flags are taken from the figure.
        ctx.BeginFigure(figure.StartPoint, figure.IsFilled, figure.IsClosed);

        foreach (PathSegment segment in figure.Segments)
        {
            if (segment is LineSegment line)
            {
                ctx.LineTo(line.Point, line.IsStroked, line.IsSmoothJoin);
                // Once a segment is handled, continue skips the remaining type tests.
                continue;
            }

            if (segment is BezierSegment bez)
            {
                ctx.BezierTo(bez.Point1, bez.Point2, bez.Point3, bez.IsStroked, bez.IsSmoothJoin);
                continue;
            }

            if (segment is QuadraticBezierSegment qurBez)
            {
                ctx.QuadraticBezierTo(qurBez.Point1, qurBez.Point2, qurBez.IsStroked, qurBez.IsSmoothJoin);
                continue;
            }

            if (segment is PolyLineSegment polyLine)
            {
                ctx.PolyLineTo(polyLine.Points, polyLine.IsStroked, polyLine.IsSmoothJoin);
                continue;
            }

            if (segment is PolyBezierSegment polyBez)
            {
                ctx.PolyBezierTo(polyBez.Points, polyBez.IsStroked, polyBez.IsSmoothJoin);
                continue;
            }

            if (segment is PolyQuadraticBezierSegment polyQurBez)
            {
                ctx.PolyQuadraticBezierTo(polyQurBez.Points, polyQurBez.IsStroked, polyQurBez.IsSmoothJoin);
                continue;
            }

            if (segment is ArcSegment arc)
            {
                ctx.ArcTo(arc.Point, arc.Size, arc.RotationAngle, arc.IsLargeArc, arc.SweepDirection, arc.IsStroked, arc.IsSmoothJoin);
            }
        }
    }
}
