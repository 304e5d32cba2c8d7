/*
 * Draws the rectangle a user drags to choose a zoom region, together with the data intervals it
 * covers. There is one x interval, from the first visible coordinate system, and one y interval
 * for each visible system placed on a graph side. The fill turns from green to red, and a warning
 * replaces the labels, when the rectangle's pixel area does not exceed the minimum passed in.
 * Pixel edges are mapped linearly to data values over each system's displayed ranges and the
 * plot's pixel size.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Telvanex.ProjectViewer;

#pragma warning disable IDE1006 // Naming Styles
internal class RectangleZoomAdorner : Adorner
#pragma warning restore IDE1006 // Naming Styles
{
    private Rect rectOfInterest;
    private readonly List<CoordSysInfo> coordsysbeta;
    private readonly double pixelWidth;
    private readonly double pixelHeight;
    /// <summary>
    /// Minimum area in square pixels. An area equal to it still counts as too small.
    /// </summary>
    private readonly int minRegion;

    internal RectangleZoomAdorner(UIElement adornedElement, Rect rectofinterest, object rulerinfo, double width, double height,
        int minreginterest) : base(adornedElement)
    {
        rectOfInterest = rectofinterest;
        // rulerinfo must be a List<CoordSysInfo>; any other type makes the cast throw
        // InvalidCastException.
        coordsysbeta = (List<CoordSysInfo>)rulerinfo;
        IsHitTestVisible = false;
        pixelWidth = width;
        pixelHeight = height;
        minRegion = minreginterest;
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var rectangleFill = new SolidColorBrush(Colors.YellowGreen) { Opacity = 0.5 };
        var rectangleBorder = new Pen(new SolidColorBrush(Colors.GreenYellow), 1.5);
        var sufficientSize = rectOfInterest.Width * rectOfInterest.Height > minRegion;
        if (!sufficientSize)
        {
            rectangleFill = new SolidColorBrush(Colors.Tomato) { Opacity = 0.6 };
            rectangleBorder = new Pen(new SolidColorBrush(Colors.OrangeRed), (double)2);
        }

        drawingContext.DrawRectangle(rectangleFill, rectangleBorder, rectOfInterest);
        BottomInterval(drawingContext, coordsysbeta, sufficientSize);
        SideInterval(drawingContext, coordsysbeta, sufficientSize);
    }

    private void BottomInterval(DrawingContext drawingcontext, List<CoordSysInfo> coordsyslist, bool bigEnough)
    {
        // With no visible coordinate system, no x text is drawn.
        if (coordsyslist.Any(x => x.IsVisible))
        {
            var firstElement = coordsyslist.First(x => x.IsVisible);
            var minX = firstElement.displayedRanges.PlotXmin!.Value;
            var unitsPerSizeX = (firstElement.displayedRanges.PlotXmax!.Value - minX) / pixelWidth;
            var rectinterval = new Interval(rectOfInterest.X, rectOfInterest.X + rectOfInterest.Width);
            // Both edges use the same linear map. With PlotXmin 0, PlotXmax 10 and pixelWidth 500,
            // a rectangle at X 100 with width 200 gives x in [2, 6].
            var valueInternalX = new Interval(minX + rectinterval.Min * unitsPerSizeX,
                minX + rectinterval.Max * unitsPerSizeX);
            var dpiScale = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            // Text normally sits inside the rectangle, 165 pixels left of its right edge. A
            // rectangle 120 pixels wide or less, or 50 high or less, moves the text just past its
            // right edge.
            var textLocation = new Point(rectOfInterest.X + rectOfInterest.Width - 165, rectOfInterest.Y);
            if (rectOfInterest.Width <= 120 || rectOfInterest.Height <= 50)
                textLocation = new Point(rectOfInterest.X + rectOfInterest.Width, rectOfInterest.Y);
            if (bigEnough)
                drawingcontext.DrawText(
                    new FormattedText(
                        "x ∈ " + valueInternalX.ToString(5) + " " + firstElement.GraphUnitX,
                        CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12,
                        firstElement.RenderingColor!, dpiScale), textLocation);
            else
                drawingcontext.DrawText(
                    new FormattedText("Region too small!", CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12, firstElement.RenderingColor!, dpiScale),
                    textLocation);
        }
    }

    private void SideInterval(DrawingContext drawingcontext, List<CoordSysInfo> coordsyslist, bool bigEnough)
    {
        var rectinterval = new Interval(rectOfInterest.Y, rectOfInterest.Y + rectOfInterest.Height);
        var dpiScale = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        int counter = 0;
        // Systems with GraphSide.None are skipped here; the x line does not check WhichSide.
        foreach (var element in coordsyslist.Where(x => x.IsVisible && x.WhichSide != GraphSide.None))
        {
            var minY = element.displayedRanges.PlotYmin!.Value * element.scalingFactorY;
            var unitsPerSizeY = (element.displayedRanges.PlotYmax!.Value * element.scalingFactorY - minY) / pixelHeight;
            // Screen Y grows downward, so the rectangle's bottom edge gives the lower value. With
            // pixelHeight 200, a range of 0 to 100 and a rectangle from 50 to 150, y is in [25,
            // 75].
            var valueInternalY = new Interval(minY + (pixelHeight - rectinterval.Max) * unitsPerSizeY,
                minY + (pixelHeight - rectinterval.Min) * unitsPerSizeY);
            // Each y line sits 18 pixels below the previous one, starting one row below the x
            // text.
            var textLocation = new Point(rectOfInterest.X + rectOfInterest.Width - 165,
                rectOfInterest.Y + 18 * (counter + 1));
            if (rectOfInterest.Width <= 120 || rectOfInterest.Height <= 50)
                textLocation = new Point(rectOfInterest.X + rectOfInterest.Width,
                    rectOfInterest.Y + 18 * (counter + 1));
            // When the region is too small, no y lines are drawn.
            if (bigEnough)
                drawingcontext.DrawText(
                    new FormattedText("y ∈ " + valueInternalY.ToString(5) + " " + element.GraphUnitY,
                        CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12,
                        element.RenderingColor!, dpiScale), textLocation);
            counter++;
        }
    }
}
