/*
 * Draws curve and oscillation data as WPF visuals inside one ContainerVisual, which is the
 * element's only visual child. A change of DataContext to a list of CurveInfo or OscillationInfo
 * picks the mode. Each render replaces the container, adds a background rectangle, then adds one
 * DrawingVisual per curve package, point set, offset line or adhesion fill. Data points and
 * special points are turned into screen coordinates by flipping Y against ActualHeight, so the
 * result depends on the element's size at that moment. Force plots must process offsets before
 * curves, because the adhesion fill reads the baseline stored in Offset_B.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CurveAnalysisAPI;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using vec3 = System.Numerics.Vector3;

namespace Telvanex.ProjectViewer
{
    /// <summary>
    /// Interaction logic for PlotRenderer.xaml
    /// </summary>

    public partial class PlotRenderer : FrameworkElement
    {
        /// <summary>
        /// Curve list from the last CurveInfo DataContext; RenderPlotter walks it on each render.
        /// </summary>
        internal List<CurveInfo> PlotData { get; private set; }
        internal List<OscillationInfo> OscillationData { get; private set; }
        /// <summary>
        /// Root of all drawn content; it is replaced on each render and reported as the single
        /// visual child.
        /// </summary>
        private ContainerVisual containerVisual;
        /// <summary>
        /// Baseline Y in screen pixels, taken from the second oriented offset and read by
        /// CreateAdhesionGraph. Nothing here clears it, so a value from an earlier force curve or
        /// render stays in place when later curves carry no offsets.
        /// </summary>
        private int? Offset_B;

        /// <summary>
        /// The container is created here but not attached; it is attached after the first render in
        /// the DataContext handler.
        /// </summary>
        public PlotRenderer()
        {
            containerVisual = new ContainerVisual();
            ClipToBounds = true;

            DataContextChanged += PlotRenderer_OnDataContextChanged;
        }

        /// <summary>
        /// Only these two list types trigger a render; any other DataContext value leaves the
        /// current drawing as it is. The container is attached after it has been filled, because
        /// the render methods detach the old one and build a new one first.
        /// </summary>
        private void PlotRenderer_OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is List<CurveInfo> curveinfo)
            {
                PlotData = curveinfo;
                RenderPlotter();
                AddVisualChild(containerVisual);
            }
            else if (e.NewValue is List<OscillationInfo> oscinfo)
            {
                OscillationData = oscinfo;
                RenderOscillator();
                AddVisualChild(containerVisual);
            }
        }

        private DrawingVisual InitBackgroundRect()
        {
            DrawingVisual drawingVisual = new DrawingVisual();

            var renderCont = drawingVisual.RenderOpen();
            // An element with zero width or height gets a transparent outline; for example, 0×200
            // gives an area of 0.
            var outlineBrush = ActualHeight * ActualWidth > 0 ? PlotRendererColors.OutlineOn : PlotRendererColors.OutlineOff;
            renderCont.DrawRectangle(PlotRendererColors.Bgnd, new Pen(outlineBrush, 1), new Rect(0.0, 0.0, ActualWidth, ActualHeight));

            renderCont.Close();
            return drawingVisual;
        }

        private void RenderPlotter()
        {

            // The old container is detached before a new one is built; the new one is attached by
            // the DataContext handler.
            RemoveVisualChild(containerVisual);
            containerVisual = new ContainerVisual();

            //add background drawingvisual
            containerVisual.Children.Add(InitBackgroundRect());

            //add plot drawingvisual
            foreach (var CurveInfo in PlotData)
            {
                // Sweeping curves go to PlotThermal, Any to PlotAny, and every other plot type to
                // PlotForce.
                if (CurveInfo.StaticInfo.PlotType == PlotTypes.Sweeping)
                {
                    PlotThermal(CurveInfo);
                }
                else if (CurveInfo.StaticInfo.PlotType == PlotTypes.Any)
                {
                    PlotAny(CurveInfo);
                }
                else
                {
                    PlotForce(CurveInfo);
                }
            }
        }

        /// <summary>
        /// Adds one visual per rendering package in the given order, so later packages paint over
        /// earlier ones. It then converts the displayed points in place and adds their markers.
        /// Unknown rendering types are skipped, and a null package skips the whole curve, including
        /// its special points.
        /// </summary>
        private void PlotThermal(CurveInfo curveInfo)
        {
            if (curveInfo.DynamicInfo.PlotPackage == null)
            {
                return;
            }
            ClipToBounds = true;

            //add curves
            foreach (var renderinfo in curveInfo.DynamicInfo.PlotPackage)
            {
                if (renderinfo.renderingType == RenderingTypes.Lines)
                {
                    containerVisual.Children.Add(CreateDrawingPath(renderinfo, 2));

                }
                else if(renderinfo.renderingType == RenderingTypes.Points)
                {
                    containerVisual.Children.Add(CreateDrawingEllipses(renderinfo));
                }
                else if (renderinfo.renderingType == RenderingTypes.Squares)
                {
                    containerVisual.Children.Add(CreateDrawingSquares(renderinfo));
                }
            }

            //add special points
            foreach (var point in curveInfo.DynamicInfo.DisplayedPoints)
            {
                // InitPointPx rewrites the point's pixel coordinates in place, so
                // DrawSpecialPoints receives screen coordinates.
                InitPointPx(point, DrawOrientations.Standard);
            }
            containerVisual.Children.Add(DrawSpecialPoints(curveInfo.DynamicInfo.DisplayedPoints));


        }

        /// <summary>
        /// Same steps as PlotThermal, but ClipToBounds is left untouched.
        /// </summary>
        private void PlotAny(CurveInfo curveInfo)
        {
            if (curveInfo.DynamicInfo.PlotPackage == null)
            {
                return;
            }

            //add curves
            foreach (var renderinfo in curveInfo.DynamicInfo.PlotPackage)
            {
                if (renderinfo.renderingType == RenderingTypes.Lines)
                {
                    containerVisual.Children.Add(CreateDrawingPath(renderinfo, 2));

                }
                else if (renderinfo.renderingType == RenderingTypes.Points)
                {
                    containerVisual.Children.Add(CreateDrawingEllipses(renderinfo));
                }
                else if (renderinfo.renderingType == RenderingTypes.Squares)
                {
                    containerVisual.Children.Add(CreateDrawingSquares(renderinfo));
                }
            }

            //add special points
            foreach (var point in curveInfo.DynamicInfo.DisplayedPoints)
            {
                InitPointPx(point, DrawOrientations.Standard);
            }
            containerVisual.Children.Add(DrawSpecialPoints(curveInfo.DynamicInfo.DisplayedPoints));
        }

        /// <summary>
        /// Offsets come first because ProcessOffsets sets Offset_B, which CreateAdhesionGraph in
        /// ProcessCurves needs as the fill baseline; this order also puts the offset lines beneath
        /// the curves.
        /// </summary>
        private void PlotForce(CurveInfo curveInfo)
        {
            if (curveInfo.DynamicInfo.PlotPackage == null)
            {
                return;
            }
            //plot Offsets
            if (curveInfo.DynamicInfo.Offsets != null && curveInfo.DynamicInfo.Offsets.Any())
            {
                ProcessOffsets(curveInfo.DynamicInfo.Offsets, DrawOrientations.Standard);
            }

            //plot Approach and Retraction
            foreach (var renderinfo in curveInfo.DynamicInfo.PlotPackage)
            {
                // Every package gets the same displayed points. A package with drawAdhesionRegion
                // set also draws the special points and the adhesion fill before its curve.
                ProcessCurves(renderinfo, curveInfo.DynamicInfo.DisplayedPoints, renderinfo.drawAdhesionRegion);
            }
        }
        /// <summary>
        /// Builds a new container like RenderPlotter does, but only for oscillation entries marked
        /// visible, each one made by CreateOscVisual.
        /// </summary>
        private void RenderOscillator()
        {
            RemoveVisualChild(containerVisual);
            containerVisual = new ContainerVisual();

            //add background drawingvisual
            containerVisual.Children.Add(InitBackgroundRect());

            //add plot drawingvisual
            foreach (var oscinfo in OscillationData.Where(x => x.IsVisible))
            {
                containerVisual.Children.Add(CreateOscVisual(oscinfo));
            }
        }
        private void ProcessOffsets(List<int> offsets, DrawOrientations draworientation)
        {
            // Needs at least two offsets, as index 1 becomes Offset_B; a single offset throws
            // ArgumentOutOfRangeException. The lines are drawn only when the area is larger than
            // 300000 square pixels: 600×500 is exactly 300000 and draws none. Offset_B is stored
            // either way.
            var orientedOffsets = OrientateOffsets(offsets, draworientation);
            Offset_B = orientedOffsets[1];
            if (ActualHeight * ActualWidth > 300000)
            {
                containerVisual.Children.Add(DrawOffsets(orientedOffsets));
            }
        }

        /// <summary>
        /// Null points throw here even when no adhesion region is requested.
        /// </summary>
        private void ProcessCurves(RenderingInfo renderinfo, List<PointPacket> points, bool drawadhesion)
        {
            if (points == null)
            {
                throw new ArgumentNullException(nameof(points), "Points are not initialized.");
            }

            //create volume (adhesion) region
            if (drawadhesion)
            {

                foreach (var point in points)
                {
                    InitPointPx(point, DrawOrientations.Standard);
                }
                containerVisual.Children.Add(DrawSpecialPoints(points));
                // The fill needs both an adhesion start and a detachment point.
                // CreateAdhesionGraph then requires exactly one of each, so a duplicate name makes
                // Single throw.
                if (points.Any(p => p.Name == TagDefinitions.Name_AdhesionStart))
                {
                    if (points.Any(p => p.Name == TagDefinitions.Name_Detachment))
                    {
                        containerVisual.Children.Add(CreateAdhesionGraph(renderinfo, points));
                    }
                }
            }

            //create curve visual depending on the rendering type.
            if (renderinfo.renderingType == RenderingTypes.Lines)
            {
                containerVisual.Children.Add(CreateDrawingPath(renderinfo, 2));

            }
            else if (renderinfo.renderingType == RenderingTypes.Points)
            {
                containerVisual.Children.Add(CreateDrawingEllipses(renderinfo));
            }
            else if (renderinfo.renderingType == RenderingTypes.Squares)
            {
                containerVisual.Children.Add(CreateDrawingSquares(renderinfo));
            }
        }
        /// <summary>
        /// Draws a dot of radius 1.5 pixels per point in the package colour. Points outside the
        /// element or within one pixel of an edge are skipped; with width 400, an X of 399 is
        /// dropped.
        /// </summary>
        private DrawingVisual CreateDrawingEllipses(RenderingInfo renderinfo)
        {
            DrawingVisual newsubvisual = new();
            var visualcont = newsubvisual.RenderOpen();

            if (renderinfo != null)
            {
                var ptlist = OrientateCurve(renderinfo.pointsToBeRendered, DrawOrientations.Standard);

                foreach (Point point in ptlist)
                {
                    if (point.X < ActualWidth - 1 && point.X >= 1 && point.Y < ActualHeight - 1 && point.Y >= 1)
                    {
                        visualcont.DrawEllipse(ColorHelpers.BytesToBrush(renderinfo.RenderingBrush), null, point, 1.5, 1.5);
                    }
                }
            }

            visualcont.Close();
            return newsubvisual;
        }

        /// <summary>
        /// Each square is 5×5 and outlined only, with its top-left corner on the point. It uses the
        /// same one-pixel cull as CreateDrawingEllipses, so a square can still reach past the right
        /// or bottom edge, where ClipToBounds trims it.
        /// </summary>
        private DrawingVisual CreateDrawingSquares(RenderingInfo renderinfo)
        {
            DrawingVisual newsubvisual = new();
            var visualcont = newsubvisual.RenderOpen();

            if (renderinfo != null)
            {
                var ptlist = OrientateCurve(renderinfo.pointsToBeRendered, DrawOrientations.Standard);

                foreach (Point point in ptlist)
                {
                    if (point.X < ActualWidth - 1 && point.X >= 1 && point.Y < ActualHeight - 1 && point.Y >= 1)
                    {
                        visualcont.DrawRectangle(Brushes.Transparent, new Pen(ColorHelpers.BytesToBrush(renderinfo.RenderingBrush), 1), new Rect(point, new Size(5, 5)));
                    }
                }
            }

            visualcont.Close();
            return newsubvisual;
        }

        /// <summary>
        /// Strokes the oriented points as one open polyline with the given pen width. A null
        /// package gives an empty visual, and an empty point list gives an empty geometry.
        /// </summary>
        private DrawingVisual CreateDrawingPath(RenderingInfo renderinfo, int linewidth)
        {
            if (renderinfo != null)
            {
                DrawingVisual newsubvisual = new();
                var visualcont = newsubvisual.RenderOpen();

                List<Point> ptlist = renderinfo.pointsToBeRendered;
                SolidColorBrush colbrush = ColorHelpers.BytesToBrush(renderinfo.RenderingBrush);

                StreamGeometry streamGeometry = new StreamGeometry();
                var orientedPoints = OrientateCurve(ptlist, DrawOrientations.Standard);

                if (orientedPoints.Any())
                {
                    // Opening the DrawingContext for the StreamGeometry
                    using (StreamGeometryContext geometryContext = streamGeometry.Open())
                    {
                        // Start a new figure at the first point
                        geometryContext.BeginFigure(orientedPoints.First(), true, false);

                        // Draw lines to all subsequent points
                        geometryContext.PolyLineTo(orientedPoints, true, true);
                    }
                }

                // Freeze the StreamGeometry for better performance
                streamGeometry.Freeze();

                // Draw the StreamGeometry to the DrawingVisual
                visualcont.DrawGeometry(null, new Pen(colbrush, linewidth), streamGeometry);

                visualcont.Close();

                return newsubvisual;
            }
            else
            {
                return new DrawingVisual();
            }


        }

        /// <summary>
        /// Uses the same builders as curves for each rendering type; an unknown type gives an empty
        /// visual.
        /// </summary>
        private DrawingVisual CreateOscVisual(OscillationInfo oscinfo)
        {
            DrawingVisual result;

            if (oscinfo.RenderingInfo.renderingType == RenderingTypes.Lines)
            {
                result = CreateDrawingPath(oscinfo.RenderingInfo, 2);
            }
            else if (oscinfo.RenderingInfo.renderingType == RenderingTypes.Points)
            {
                result = CreateDrawingEllipses(oscinfo.RenderingInfo);
            }
            else if (oscinfo.RenderingInfo.renderingType == RenderingTypes.Squares)
            {
                result = CreateDrawingSquares(oscinfo.RenderingInfo);
            }
            else
            {
                result = new DrawingVisual();
            }
            return result;
        }

        private DrawingVisual DrawSpecialPoints(List<PointPacket> specialPoints)
        {
            DrawingVisual newsubvisual = new();
            var visualcont = newsubvisual.RenderOpen();

            // The DPI scale lets FormattedText lay out glyphs at the monitor's pixel density.
            var dpiinfo = VisualTreeHelper.GetDpi(this);
            foreach (var point in specialPoints)
            {
                // Only points flagged Initialized and lying strictly inside the element are drawn.
                // Their coordinates must already be screen pixels from InitPointPx.
                if (point.Initialized && point.RealPixelCoord.X > 0
                                      && point.RealPixelCoord.X < ActualWidth && point.RealPixelCoord.Y > 0
                                      && point.RealPixelCoord.Y < ActualHeight)
                {
                    // Draws a hollow ring of radius 6 pixels in the point's colour.
                    visualcont.DrawEllipse(PlotRendererColors.PointFace, new Pen(ColorHelpers.BytesToBrush(point.PointColor), 2),
                        new Point(point.RealPixelCoord.X, point.RealPixelCoord.Y), 6, 6);
                    
                    //Draw the Point GraphLetter somewhere nice
                    Point textPos = new Point()
                    {
                        X = point.RealPixelCoord.X - 3 +  Math.Sign(point.RealPixelCoord.X - ActualWidth / 2) * 15,
                        Y = point.RealPixelCoord.Y - 10 - Math.Sign(point.RealPixelCoord.Y - ActualHeight / 2 ) * 15
                    };
                    // The label moves 15 pixels away from the centre horizontally and 15 pixels
                    // toward it vertically. With a 400×300 element, a point at (100, 250) gets its
                    // text at (97 − 15, 240 − 15) = (82, 225). A point exactly on a centre line
                    // gets no shift on that axis.
                    visualcont.DrawText(new FormattedText(point.GraphLetter, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 13, ColorHelpers.BytesToBrush(point.PointColor), dpiinfo.PixelsPerDip), textPos);

                }
            }

            visualcont.Close();
            return newsubvisual;
        }

        /// <summary>
        /// Draws full-width horizontal lines at the first and last offsets. With exactly two
        /// offsets these are the two entries.
        /// </summary>
        private DrawingVisual DrawOffsets(List<int> offsets)
        {
            DrawingVisual newsubvisual = new();
            var visualcont = newsubvisual.RenderOpen();
            if (offsets.Any())
            {
                visualcont.DrawLine(new Pen(PlotRendererColors.OffsetF, 1), new Point(0, offsets.First()), new Point(ActualWidth, offsets.First()));
                visualcont.DrawLine(new Pen(PlotRendererColors.OffsetB, 1), new Point(0, offsets.Last()), new Point(ActualWidth, offsets.Last()));
            }

            visualcont.Close();
            return newsubvisual;
        }

        /// <summary>
        /// Builds a filled band between the retraction part of the track and the Offset_B baseline.
        /// Points are collected only after the track first passes right of and below the adhesion
        /// start. They are kept only while X lies strictly between the start's and the detachment's
        /// raw pixel X, which InitPointPx has already converted. Points below or above the element
        /// are clamped to the bottom or top row, while a point with Y in range but X out of range
        /// is dropped.
        /// </summary>
        private DrawingVisual CreateAdhesionGraph(RenderingInfo renderinfo, List<PointPacket> points)
        {
            DrawingVisual newsubvisual = new();
            var visualcont = newsubvisual.RenderOpen();

            PointPacket retraction_birth = points.Single(p => p.Name == TagDefinitions.Name_AdhesionStart);
            PointPacket retraction_death = points.Single(p => p.Name == TagDefinitions.Name_Detachment);

            //first convert to target coordinate system
            var isInRetraction = false;
            var pix_resolveable_track = new PointCollection();

            //then duplicate the transformed points
            if (renderinfo != null)
            {
                var draworiented_track = OrientateCurve(renderinfo.pointsToBeRendered, DrawOrientations.Standard);
                foreach (Point ptrack in draworiented_track)
                {
                    //check whether the point lay in the Retraction region
                    if (isInRetraction && ptrack.X < retraction_death.RawPixelCoord.X && ptrack.X > retraction_birth.RawPixelCoord.X)
                    {
                        //then add the point where ...
                        if (ptrack.Y < ActualHeight && ptrack.Y >= 0 && ptrack.X < ActualWidth && ptrack.X >= 0)
                        {
                            //... it is in the display
                            pix_resolveable_track.Add(ptrack);
                        }
                        else if (ptrack.Y >= ActualHeight) //... it exceeds the lower side
                        {
                            if (ptrack.X >= ActualWidth)
                            {
                                pix_resolveable_track.Add(new Point(ActualWidth - 1, ActualHeight - 1));
                            }
                            else if (ptrack.X < 0)
                            {
                                pix_resolveable_track.Add(new Point(0, ActualHeight - 1));
                            }
                            else //normal case
                            {
                                pix_resolveable_track.Add(new Point(ptrack.X, ActualHeight - 1));
                            }
                        }
                        else if (ptrack.Y < 0) //... it exceeds the upper side
                        {
                            if (ptrack.X >= ActualWidth)
                            {
                                pix_resolveable_track.Add(new Point(ActualWidth - 1, 0));
                            }
                            else if (ptrack.X < 0)
                            {
                                pix_resolveable_track.Add(new Point(0, 0));
                            }
                            else //normal case
                            {
                                pix_resolveable_track.Add(new Point(ptrack.X, 0));
                            }
                        }
                    }
                    //check whether the point is the start of the adhesion region
                    if (!isInRetraction && ptrack.X > retraction_birth.RawPixelCoord.X && ptrack.Y > retraction_birth.RealPixelCoord.Y)
                    {
                        // The flag is set after the collection check, so the point that sets it is
                        // not itself added; once set, it stays set.
                        isInRetraction = true;
                    }
                }

            }

            // With no collected points or no baseline, nothing is drawn and the visual stays
            // empty.
            if (pix_resolveable_track.Count != 0 && Offset_B != null)
            {
                // Create a StreamGeometry from the points
                StreamGeometry streamGeometry = new StreamGeometry();
                using (StreamGeometryContext geometryContext = streamGeometry.Open())
                {
                    // The figure is closed and filled. It runs out along the track, then back in
                    // reverse order at the baseline Y clamped to 0..ActualHeight, forming the
                    // polygon between curve and baseline.
                    geometryContext.BeginFigure(pix_resolveable_track.ElementAt(0), true, true);
                    // Add all points to the StreamGeometry

                    foreach (Point point in pix_resolveable_track)
                    {
                        geometryContext.LineTo(point, true, true);
                    }

                    foreach (Point point in pix_resolveable_track.Reverse())
                    {
                        geometryContext.LineTo(new Point(point.X, Math.Min(Math.Max(Offset_B.Value, 0), ActualHeight)), true, true);
                    }
                }

                int minYcoord = (int)pix_resolveable_track.Min(x => x.Y);
                double heightOfGradient = (int)pix_resolveable_track.Max(x => x.Y) - minYcoord;
                // The transparent stop sits at the baseline's relative position within the track's
                // vertical span, clamped to 0..0.99. With Y from 100 to 300 and Offset_B at 250,
                // it is (250 − 100) / 200 = 0.75.
                var gradientBrush = PlotRendererColors.CreateTriLGB(Math.Max(Math.Min(0.99, (Offset_B.Value - minYcoord) / heightOfGradient), 0));

                // Draw the StreamGeometry to the DrawingVisual
                visualcont.DrawGeometry(gradientBrush, null, streamGeometry);
            }

            visualcont.Close();
            return newsubvisual;
        }

        /// <summary>
        /// Returns a new list of screen points. Standard flips Y; with height 300, a Y of 20
        /// becomes 279. Points exactly at the origin are copied unchanged for every orientation.
        /// </summary>
        private List<Point> OrientateCurve(List<Point> points, DrawOrientations draworientation)
        {
            var newList = new List<Point>(points.Count);
            foreach (var point in points)
            {
                if (point != new Point(0, 0))
                {
                    switch (draworientation)
                    {
                        case DrawOrientations.invertedZ:
                            newList.Add(new Point(ActualWidth - 1 - point.X, ActualHeight - 1 - point.Y));
                            break;
                        case DrawOrientations.Standard:
                            newList.Add(new Point(point.X, ActualHeight - 1 - point.Y));
                            break;
                        case DrawOrientations.VGA:
                            newList.Add(new Point(point.X, point.Y));
                            break;
                        case DrawOrientations.invertedVZ:
                            newList.Add(new Point(ActualWidth - 1 - point.X, point.Y));
                            break;
                        default:
                            newList.Add(new Point(ActualWidth - 1 - point.X, ActualHeight - 1 - point.Y));
                            break;
                    }
                }
                else
                {
                    newList.Add(new Point(0, 0));
                }
            }
            return newList;
        }

        /// <summary>
        /// VGA and invertedVZ keep the values; every other orientation flips them like Y in
        /// OrientateCurve, so with height 300, 50 becomes 249.
        /// </summary>
        private List<int> OrientateOffsets(List<int> offsets, DrawOrientations draworientation)
        {
            var newList = new List<int>(offsets.Count);
            foreach (var value in offsets)
            {
                switch (draworientation)
                {
                    case DrawOrientations.VGA:
                    case DrawOrientations.invertedVZ:
                        newList.Add(value);
                        break;
                    default:
                        newList.Add((int)ActualHeight - 1 - value);
                        break;
                }
            }
            return newList;
        }

        /// <summary>
        /// Converts both pixel coordinates of the packet in place, using the same orientation rules
        /// as OrientateCurve; the int casts drop any fraction of ActualWidth or ActualHeight. The
        /// origin check looks only at RealPixelCoord, so RawPixelCoord is not converted for such
        /// points.
        /// </summary>
        private void InitPointPx(PointPacket point, DrawOrientations draworientation)
        {
            //only proceed with points that were found
            if (point.RealPixelCoord == new PixelPoint(0, 0))
            {
                point.RealPixelCoord = new PixelPoint(0, 0);
            }
            else
            {
                switch (draworientation)
                {
                    case DrawOrientations.invertedZ:
                        point.RealPixelCoord = new PixelPoint((int)(ActualWidth - 1 - point.RealPixelCoord.X), (int)(ActualHeight - 1 - point.RealPixelCoord.Y));
                        point.RawPixelCoord = new PixelPoint((int)(ActualWidth - 1 - point.RawPixelCoord.X), (int)(ActualHeight - 1 - point.RawPixelCoord.Y));
                        break;
                    case DrawOrientations.Standard:
                        point.RealPixelCoord = new PixelPoint(point.RealPixelCoord.X, (int)(ActualHeight - 1 - point.RealPixelCoord.Y));
                        point.RawPixelCoord = new PixelPoint(point.RawPixelCoord.X, (int)(ActualHeight - 1 - point.RawPixelCoord.Y));
                        break;
                    case DrawOrientations.VGA:
                        point.RealPixelCoord = new PixelPoint(point.RealPixelCoord.X, point.RealPixelCoord.Y);
                        point.RawPixelCoord = new PixelPoint(point.RawPixelCoord.X, point.RawPixelCoord.Y);
                        break;
                    case DrawOrientations.invertedVZ:
                        point.RealPixelCoord = new PixelPoint((int)(ActualWidth - 1 - point.RealPixelCoord.X), point.RealPixelCoord.Y);
                        point.RawPixelCoord = new PixelPoint((int)(ActualWidth - 1 - point.RawPixelCoord.X), point.RawPixelCoord.Y);
                        break;
                    default:
                        point.RealPixelCoord = new PixelPoint((int)(ActualWidth - 1 - point.RealPixelCoord.X), (int)(ActualHeight - 1 - point.RealPixelCoord.Y));
                        point.RawPixelCoord = new PixelPoint((int)(ActualWidth - 1 - point.RawPixelCoord.X), (int)(ActualHeight - 1 - point.RawPixelCoord.Y));
                        break;
                }
            }
        }

        /// <summary>
        /// There is one child from construction on, because containerVisual is set in the
        /// constructor and only ever replaced with a new container.
        /// </summary>
        protected override int VisualChildrenCount => containerVisual != null ? 1 : 0;

        protected override Visual GetVisualChild(int index)
        {
            // The index is ignored because there is only the one child.
            return containerVisual ?? throw new ArgumentOutOfRangeException();
        }
    }
}
