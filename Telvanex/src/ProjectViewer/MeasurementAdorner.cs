/*
 * Draws a measurement overlay for a drag between two points: a right triangle whose legs run
 * horizontally along the start row and vertically at the current column. The horizontal leg is
 * labelled in the data units of the first coordinate system and the vertical leg once per visible
 * coordinate system. Pixel distances become data distances by dividing each displayed range by the
 * plot's pixel width or height.
 */
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Telvanex.ProjectViewer
{
	internal class MeasurementAdorner : Adorner
	{
		private readonly List<CoordSysInfo> coordsysbeta;
		private Point startPoint;
		private Point currentPoint;
		private readonly double pixelWidth;
		private readonly double pixelHeight;

		internal MeasurementAdorner(UIElement adornedElement,
							List<CoordSysInfo> rulerinfo,
							Point startpoint,
							Point currentpoint,
							double width,
							double height) : base(adornedElement)
		{
			// Not hit-testable, so mouse input keeps reaching the adorned element beneath the
			// overlay.
			IsHitTestVisible = false;
			this.coordsysbeta = rulerinfo;
			this.pixelWidth = width;
			this.pixelHeight = height;
			this.startPoint = startpoint;
			this.currentPoint = currentpoint;
		}

		private void BottomInterval(DrawingContext drawingcontext, List<CoordSysInfo> coordsysbeta)
		{
			// Sign is positive when dragging right, so the label shows a signed distance. Example:
			// an X range of 0 to 10 over 500 pixels gives 0.02 per pixel, so dragging from 100 to
			// 50 shows -1.
			var multiplier = System.Math.Sign(this.currentPoint.X - this.startPoint.X);
			var boundaries = new Interval(System.Math.Min(this.startPoint.X, this.currentPoint.X), System.Math.Max(this.startPoint.X, this.currentPoint.X));
			// First() throws on an empty list, and the displayed X bounds must have values.
			var coordsysinfo = coordsysbeta.First();
			var graminimum = coordsysinfo.displayedRanges.PlotXmin.Value;
			var dstnRangePerUnit = (coordsysinfo.displayedRanges.PlotXmax.Value - graminimum) / this.pixelWidth;
			//computing distance values
			var textOrigin = new Point(0.5 * (this.currentPoint.X + this.startPoint.X), this.startPoint.Y - 20);
			var brsh = coordsysbeta.First().RenderingColor;
			double pixelDensity = VisualTreeHelper.GetDpi(this).PixelsPerDip;
			var distpix = boundaries.Range * dstnRangePerUnit * multiplier;
			drawingcontext.DrawText(new FormattedText(
				distpix.ToString() + " " + coordsysinfo.GraphUnitX,
				CultureInfo.InvariantCulture,
				FlowDirection.LeftToRight,
				new Typeface("Segoe UI"),
				12.0,
				brsh,
				pixelDensity), textOrigin);

		}

		private void SideInterval(DrawingContext drawingcontext, List<CoordSysInfo> coordsysbeta)
		{
			var minimum = System.Math.Min(this.startPoint.Y, this.currentPoint.Y);
			var maximum = System.Math.Max(this.startPoint.Y, this.currentPoint.Y);

			var boundaries = new Interval(minimum, maximum);
			// Screen Y grows downward, so dragging upward gives a positive value.
			var multiplier = System.Math.Sign(this.startPoint.Y - this.currentPoint.Y);
			var textindex = 0;
			double pixelDensity = VisualTreeHelper.GetDpi(this).PixelsPerDip;

			foreach (var coordsysinfo in coordsysbeta.Where(x => x.IsVisible).ToList())
			{
				// Y bounds are multiplied by the system's scaling factor before conversion, so the
				// label is in scaled units.
				var gramMin = coordsysinfo.displayedRanges.PlotYmin.Value * coordsysinfo.scalingFactorY;
				var gramMax = coordsysinfo.displayedRanges.PlotYmax.Value * coordsysinfo.scalingFactorY;

				var dstnRangePerUnit = (gramMax - gramMin) / this.pixelHeight;
				//computing distance values
				var brsh = coordsysinfo.RenderingColor;
				var distpix = boundaries.Range * dstnRangePerUnit * multiplier;
				// Each label sits 20 units below the previous one so several systems stay
				// readable.
				var textOrigin = new Point(this.currentPoint.X + 20, 0.5 * (this.currentPoint.Y + this.startPoint.Y) + 20 * textindex++);
				drawingcontext.DrawText(new FormattedText(
					distpix.ToString("G5") + " " + coordsysinfo.GraphUnitY,
					CultureInfo.InvariantCulture,
					FlowDirection.LeftToRight,
					new Typeface("Segoe UI"),
					12.0,
					brsh,
					pixelDensity), textOrigin);
			}
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			var drawingPen = new Pen(new SolidColorBrush(Colors.WhiteSmoke), 1.5);
			drawingContext.DrawLine(drawingPen, this.startPoint, this.currentPoint);
			drawingContext.DrawLine(drawingPen, this.startPoint, new Point(this.currentPoint.X, this.startPoint.Y));
			drawingContext.DrawLine(drawingPen, new Point(this.currentPoint.X, this.startPoint.Y), this.currentPoint);
			BottomInterval(drawingContext, coordsysbeta);
			SideInterval(drawingContext, coordsysbeta);
		}
	}
}
