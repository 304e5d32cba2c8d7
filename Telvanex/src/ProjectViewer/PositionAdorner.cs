/*
 * Draws a read-out beside the mouse pointer over a plot: the data-space X value of the pointer,
 * then one Y value for each visible coordinate system below it, and finally a translucent
 * WhiteSmoke box around that text. Each pixel position is turned into a data value by a linear map
 * across the displayed ranges of a CoordSysInfo and the plot's pixel size. The position, ranges
 * and pixel size are set only in the constructor. Because OnRender draws the box after the text,
 * the box lies over the labels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

using Telvanex.Shared.Units;

namespace Telvanex.ProjectViewer;

#pragma warning disable IDE1006 // Naming Styles
internal class PositionAdorner : Adorner
#pragma warning restore IDE1006 // Naming Styles
{
    /// <summary>
    /// X range is taken from the first entry. Each visible entry adds one Y row, in list order.
    /// </summary>
    private readonly List<CoordSysInfo> coordsysbeta;
    private readonly PlotDomains plotDomain;
    /// <summary>
    /// Pointer position in pixels of the adorned element.
    /// </summary>
    private Point currentPoint;
    /// <summary>
    /// Pixel extents that the displayed ranges span. Zero here makes the mapped values infinite or
    /// NaN.
    /// </summary>
    private readonly double pixelWidth;
    private readonly double pixelHeight;

    internal PositionAdorner(UIElement adornedElement, List<CoordSysInfo> rulerinfo, PlotDomains plotdomain, Point currentpoint,
        double width, double height) : base(adornedElement)
    {
        // make this adorner hit test invisible, so that the mouse events
        // are passed through it to the adorned element
        IsHitTestVisible = false;
        coordsysbeta = rulerinfo;
        plotDomain = plotdomain;
        pixelWidth = width;
        pixelHeight = height;
        currentPoint = currentpoint;
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        // Sets the box height to one 20-pixel row for X plus one for each visible graph, so two
        // visible graphs give 60 pixels.
        var numberOfVisibleGraphs = coordsysbeta.Count(x => x.IsVisible);
        BottomInterval(drawingContext, coordsysbeta);
        SideInterval(drawingContext, coordsysbeta);

        var rectangleFill = new SolidColorBrush(Colors.WhiteSmoke) { Opacity = 0.2 };
        var rectangleBorder = new Pen(new SolidColorBrush(Colors.WhiteSmoke), 1.5);
        var topleft = new Point(currentPoint.X + 10, currentPoint.Y);
        var bottomright = new Point(currentPoint.X + 100, currentPoint.Y + 20 * (numberOfVisibleGraphs + 1));
        drawingContext.DrawRectangle(rectangleFill, rectangleBorder, new Rect(topleft, bottomright));
    }

    private void BottomInterval(DrawingContext drawingcontext, List<CoordSysInfo> coordsyslis)
    {
        // The X range comes from the first entry whether it is visible or not, while the colour
        // comes from the first visible entry. An empty list, or one with nothing visible, makes
        // First throw InvalidOperationException.
        var firstElement = coordsyslis.First();
        var minX = firstElement.displayedRanges.PlotXmin!.Value;
        var unitPerSizeX = (firstElement.displayedRanges.PlotXmax!.Value - minX) / pixelWidth;
        // Linear pixel-to-data map: with PlotXmin 0, PlotXmax 10 and pixelWidth 500, X = 250 gives
        // 5.
        var valueX = minX + currentPoint.X * unitPerSizeX;
        var point = new Point(currentPoint.X + 20, currentPoint.Y);
        var renderingColor = coordsyslis.First(x => x.IsVisible).RenderingColor!;
        var dpiScale = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // Only the Absolute and Frequency domains draw an X label.
        if (plotDomain == PlotDomains.Absolute)
        {
            drawingcontext.DrawText(
                new FormattedText(valueX.ToString("G5") + " " + firstElement.GraphUnitX, CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12, renderingColor, dpiScale), point);
        }
        else if (plotDomain == PlotDomains.Frequency)
        {
            // An X axis in seconds is shown through Frequency.FromHertz. Any other unit gets a
            // reciprocal marker before its name.
            if (firstElement.GraphUnitX == PlotterStrings.Unit_s)
            {
                Frequency currentFreq = Frequency.FromHertz(valueX);
                drawingcontext.DrawText(
                    new FormattedText(currentFreq.ToUnitString(), CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12, renderingColor, dpiScale), point);
            }
            else
            {
                drawingcontext.DrawText(
                    new FormattedText(valueX.ToString("G5") + "⁻¹ " + (firstElement.GraphUnitX),
                        CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12,
                        renderingColor, dpiScale), point);
            }
        }
    }

    private void SideInterval(DrawingContext drawingcontext, List<CoordSysInfo> coordsyslis)
    {
        int counter = 1;
        // counter starts at 1, so the first Y row sits 20 pixels below the X row.
        foreach (var element in coordsyslis.Where(x => x.IsVisible).ToList())
        {
            var minY = element.displayedRanges.PlotYmin!.Value * element.scalingFactorY;
            var unitPerSizeY = (element.displayedRanges.PlotYmax!.Value * element.scalingFactorY - minY) / pixelHeight;
            // Screen Y grows downward, so the distance from the bottom edge is used. With PlotYmin
            // 0, PlotYmax 2, scalingFactorY 1, pixelHeight 200 and Y = 50, the value is 150 * 0.01
            // = 1.5.
            var valueY = minY + (pixelHeight - currentPoint.Y) * unitPerSizeY;
            var renderingColor = element.RenderingColor!;
            var dpiScale = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            var point = new Point(currentPoint.X + 20, currentPoint.Y + 20 * counter++);
            drawingcontext.DrawText(
                new FormattedText(valueY.ToString("G5") + " " + element.GraphUnitY, CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12, renderingColor, dpiScale), point);
        }
    }
}
