/*
 * Mirrors the worktable's preview points and lines as overlay elements for the unscaled view and
 * keeps the selected point in sync both ways. When more than MAX_VISIBLE_POINT_COUNT points are
 * visible, no points are shown. Instead one placeholder box, sized to their bounding area and
 * labelled with their count, goes into the ScaledPreviewTool on the UI thread. Worktable changes
 * rebuild points or lines, or reapply the selection, but only while the display has values and
 * someone is observing.
 */
using Telvanex.Devices;
using Telvanex.InstrumentController;
using Telvanex.PPI;
using Telvanex.Shared.Units;
using Telvanex.Tools;
using Telvanex.Worktable;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace Telvanex.Controls.Overlay
{
    public class UnscaledOverlayVM : OverlayVM
    {
        public const int MAX_VISIBLE_POINT_COUNT = 1000;
        /// <summary>
        /// A fraction of the visible area, not a percent. A visible width of 10 length units gives
        /// a minimum placeholder width of about 0.303 units.
        /// </summary>
        public const double MIN_PLACEHOLDER_SIZE_AS_PERCENTAGE = 0.030303030303030304; // 32 / 1056

        /// <summary>
        /// Null while no placeholder is shown. Otherwise it is the content currently added to the
        /// ScaledPreviewTool.
        /// </summary>
        private ScaledContent pointPlaceholder;

        private IList<ScaledLine> scaledLines = new List<ScaledLine>();
        private IList<ScaledPoint> scaledPreviewPoints = new List<ScaledPoint>();

        private IList<ScaledLine> visibleScaledLines = new List<ScaledLine>();
        private IList<ScaledPoint> visibleScaledPreviewPoints = new List<ScaledPoint>();

        public UnscaledOverlayVM(DisplayManager displayManager, DeviceManager deviceManager, Worktable.Worktable worktable, ToolPool toolPool, InstrumentController.InstrumentController instrumentController)
            : base(displayManager, deviceManager, worktable, toolPool, instrumentController, VideoToolMode.Unscaled)
        {
        }

        public IList<ScaledPoint> VisibleScaledPreviewPoints
        {
            get => visibleScaledPreviewPoints;
            private set
            {
                visibleScaledPreviewPoints = value;
                NotifyPropertyChanged(nameof(VisibleScaledPreviewPoints));
            }
        }

        public IList<ScaledLine> VisibleScaledLines
        {
            get => visibleScaledLines;
            private set
            {
                visibleScaledLines = value;
                NotifyPropertyChanged(nameof(VisibleScaledLines));
            }
        }
        
        protected override void Init()
        {
            // The base setup runs before this overlay starts listening to worktable changes.
            base.Init();
            worktable.PropertyChanged += OnWorktablePropertyChanged;
        }

        private void ReloadPoints()
        {
            var tempPoints = new List<ScaledPoint>();

            foreach (ScaledPoint point in scaledPreviewPoints)
            {
                // Old points are unsubscribed so that discarded elements can no longer push
                // selection to the worktable.
                point.PropertyChanged -= ScaledPoint_PropertyChanged;
            }

            foreach (PreviewPoint previewPoint in worktable.PreviewPoints)
            {
                Point point = ScaledElement.CalcScaledPoint(previewPoint.Position, worktable, parentScaleMode, displayManager);
                ScaledPoint scaledPoint = new ScaledPoint(point, previewPoint);
                scaledPoint.PropertyChanged += ScaledPoint_PropertyChanged;

                // New points start unselected. The flag is set again only when SelectPoint runs
                // after a selection change.
                tempPoints.Add(scaledPoint);
            }

            scaledPreviewPoints = tempPoints;
            // Filtering may return an empty list and show the placeholder instead (see
            // GetVisiblePoints).
            VisibleScaledPreviewPoints = GetVisiblePoints(scaledPreviewPoints);
        }

        private void ScaledPoint_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Only a point becoming selected is pushed to the worktable. Deselection is not
            // pushed.
            if (sender is ScaledPoint point && point.IsSelected)
            {
                worktable.SelectedPreviewPoint = point.Point;
            }
        }

        private void ReloadLines()
        {
            var tempLines = new List<ScaledLine>();

            foreach (Tuple<PreviewPoint, PreviewPoint> points in worktable.PreviewLines)
            {
                Point startPos = ScaledElement.CalcScaledPoint(points.Item1.Position, worktable, parentScaleMode, displayManager);
                Point endPos = ScaledElement.CalcScaledPoint(points.Item2.Position, worktable, parentScaleMode, displayManager);
                // Lines are not subscribed to, because they have no selection.
                ScaledLine scaledLine = new ScaledLine(startPos, endPos, points.Item1.Position, points.Item2.Position);
                
                tempLines.Add(scaledLine);
            }

            scaledLines = tempLines;
            VisibleScaledLines = GetVisibleElements(scaledLines);
        }

        private IList<ScaledPoint> GetVisiblePoints(IList<ScaledPoint> points)
        {
            IList<ScaledPoint> tempVisiblePoints = GetVisibleElements(points);

            // For example, 1000 visible points are returned as they are and any placeholder is
            // removed. With 1001, an empty list is returned and the placeholder shows a count of
            // 1001.
            if (tempVisiblePoints.Count <= MAX_VISIBLE_POINT_COUNT)
            {
                RemovePointPlaceholder();
                return tempVisiblePoints;
            }

            DisplayPointPlaceholder(tempVisiblePoints);

            return new List<ScaledPoint>();
        }

        private void DisplayPointPlaceholder(IEnumerable<ScaledPoint> points)
        {
            if (points == null) { throw new ArgumentNullException(nameof(points)); }
            if (!points.Any()) { throw new ArgumentException("Empty collection", nameof(points)); }

            // These start as null. A lifted comparison with null is false, so the first point sets
            // all four bounds.
            Length? maxX = null;
            Length? minX = null;
            Length? maxY = null;
            Length? minY = null;

            foreach (ScaledPoint scaledPoint in points)
            {
                maxX = maxX > scaledPoint.Point.Position.X ? maxX : scaledPoint.Point.Position.X;
                minX = minX < scaledPoint.Point.Position.X ? minX : scaledPoint.Point.Position.X;
                maxY = maxY > scaledPoint.Point.Position.Y ? maxY : scaledPoint.Point.Position.Y;
                minY = minY < scaledPoint.Point.Position.Y ? minY : scaledPoint.Point.Position.Y;
            }

            // A minimum size makes sure a tight cluster of points still gives a box of usable
            // size.
            Length minWidth = displayManager.VisibleAreaWidth * MIN_PLACEHOLDER_SIZE_AS_PERCENTAGE;
            Length minHeight = displayManager.VisibleAreaHeight * MIN_PLACEHOLDER_SIZE_AS_PERCENTAGE;

            Length width = maxX.Value - minX.Value;
            Length height = maxY.Value - minY.Value;

            Length startX = minX.Value;
            // The box's anchor is the corner with the smallest X and the largest Y.
            Length startY = maxY.Value;

            if (width < minWidth)
            {
                // Widening is centred. For minX 10, maxX 12 and minWidth 6, startX becomes 8 and
                // width 6, so the box spans 8 to 14 around the centre 11.
                startX -= (minWidth - width) / 2;
                width = minWidth;
            }
            if (height < minHeight)
            {
                // Height grows by half the shortfall above maxY, with the other half below minY.
                startY += (minHeight - height) / 2;
                height = minHeight;
            }

            Pos2D startPos = new Pos2D(startX, startY, points.First().Point.Position.CoordinateSystem);

            ScaledContent tempPlaceholder = pointPlaceholder;

            // Invoke blocks until the lambda finishes. So the tempPlaceholder assigned inside it
            // is final when it is copied to pointPlaceholder.
            Application.Current.Dispatcher.Invoke(() =>
            { 
                ContentScaler contentScaler;
                ScaledPreviewTool scaledPreviewTool = toolPool.GetTool<ScaledPreviewTool>();
                
                if (tempPlaceholder == null)
                {
                    contentScaler = new ContentScaler
                        {
                            Scaling = new ContentScalerVM(displayManager, true),
                            Content = new PointPlaceholder { PointCount = points.Count() },
                            DesiredHeight = height,
                            DesiredWidth = width
                        };

                    tempPlaceholder = scaledPreviewTool.AddContent(contentScaler, startPos);
                }
                else
                {
                    // The placeholder lives in the scaled tool, so it is moved with
                    // VideoToolMode.Scaled rather than this overlay's own mode.
                    tempPlaceholder.UpdateStartPoint(startPos, worktable, VideoToolMode.Scaled, displayManager);
                    
                    contentScaler = tempPlaceholder.Content;
                    contentScaler.DesiredHeight = height;
                    contentScaler.DesiredWidth = width;
                    ((PointPlaceholder) contentScaler.Content).PointCount = points.Count();
                }

                scaledPreviewTool.Show();
            });

            pointPlaceholder = tempPlaceholder;
        }

        private void RemovePointPlaceholder()
        {
            ScaledContent tempPlaceholder = pointPlaceholder;

            // Nothing to remove. The tool is also not hidden in this case.
            if (tempPlaceholder == null) { return; }

            Application.Current.Dispatcher.Invoke(() =>
            {
                ScaledPreviewTool scaledPreviewTool = toolPool.GetTool<ScaledPreviewTool>();
                scaledPreviewTool.RemoveContent(tempPlaceholder);
                scaledPreviewTool.Hide();
            });

            pointPlaceholder = null;
        }

        protected override void UpdateData()
        {
            // Both lists are rebuilt before the base update runs.
            ReloadPoints();
            ReloadLines();

            base.UpdateData();
        }

        protected override void UpdateVisibleElements()
        {
            // Only refilters. Screen points of existing elements are not recomputed here.
            VisibleScaledLines = GetVisibleElements(scaledLines);
            VisibleScaledPreviewPoints = GetVisiblePoints(scaledPreviewPoints);
        }

        private void SelectPoint()
        {
            PreviewPoint selectedPoint = worktable.SelectedPreviewPoint;
            foreach (ScaledPoint scaledPoint in scaledPreviewPoints)
            {
                // Any selected flag is cleared first, so at most the point matching the
                // worktable's selection ends up selected.
                if (scaledPoint.IsSelected)
                {
                    scaledPoint.IsSelected = false;
                }

                if (scaledPoint.Point == selectedPoint)
                {
                    scaledPoint.IsSelected = true;
                }
            }
        }

        private void OnWorktablePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Changes are dropped while the display has no values or no one is observing. Any
            // other property name is ignored.
            if (!displayManager.HasValues) return;
            if (!HasObservers()) return;
            if (e.PropertyName == nameof(Worktable.Worktable.PreviewPoints)) ReloadPoints();
            else if (e.PropertyName == nameof(Worktable.Worktable.PreviewLines)) ReloadLines();
            else if (e.PropertyName == nameof(Worktable.Worktable.SelectedPreviewPoint)) SelectPoint();
        }
    }
}
