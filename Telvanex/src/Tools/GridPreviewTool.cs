/*
 * Video tool that previews a grid of points scaled to the display, wrapped in a clipper. GetVisual
 * builds the scaler lazily and redraws it. Hide disposes its scaling and drops it, so the next
 * GetVisual builds a fresh scaler, while the clipper is kept and re-pointed at it. UpdateGridPanel
 * redraws only while a scaler exists.
 */
using System.Collections.Generic;
using Telvanex.Controls.Overlay;
using Telvanex.Shared.Units;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Telvanex.Tools
{
    public class GridPreviewTool : VideoTool
    {
        private ContentScaler gridPreviewControl;
        private readonly DisplayManager displayManager;
        private GridConfig config;
        private ContentClipper clipper;

        public GridPreviewTool(ToolPool toolPool, DisplayManager displayManager, GridConfig config) : base(toolPool, VideoToolMode.Scaled, "Grid Preview", false)
        {
            this.displayManager = displayManager;
            this.config = config;
        }

        public override void Hide()
        {
            base.Hide();
            gridPreviewControl?.Scaling.Dispose();
            gridPreviewControl = null;
        }

        public void UpdateGridPanel(GridConfig config)
        {
            this.config = config;
            if (gridPreviewControl != null)
                DrawGridPanel(gridPreviewControl);
        }

        internal override UIElement GetVisual()
        {
            if (gridPreviewControl == null)
            {
                gridPreviewControl = new ContentScaler()
                {
                    Scaling = new ContentScalerVM(displayManager, isPreview: true)
                };
            }
            if (clipper == null)
            {
                // The visual consists of a... 
                clipper = new ContentClipper()
                {
                    ClippedContent = gridPreviewControl // ... ContentScaler for scaling the content ...
                };
            }
            clipper.ClippedContent = gridPreviewControl;
            DrawGridPanel(gridPreviewControl);
            return clipper; // ... and a ContentClipper for clipping. 
        }

        /// <summary>
        /// Pixel spacing is the grid width in pixels divided by the column count. When dots would
        /// overlap, a placeholder showing the point count replaces them.
        /// </summary>
        private void DrawGridPanel(ContentScaler scaler)
        {
            double dotRadius = (double)PreviewDot.RadiusProperty.DefaultMetadata.DefaultValue;
            var pointDistanceX = displayManager.DistanceToPxWidth(config.Width) / config.CountX;
            var pointDistanceY = displayManager.DistanceToPxHeight(config.Height) / config.CountY;
            if (pointDistanceX < dotRadius || pointDistanceY < dotRadius)
            {
                scaler.Content = new PointPlaceholder()
                {
                    PointCount = (int)config.TotalPoints
                };
                // The placeholder size is floored at 1/33 of the visible area; for example, a
                // visible height of 330 gives at least 10.
                var oneThird = displayManager.VisibleAreaHeight * (1.0 / 33);
                var oneThirdX = displayManager.VisibleAreaWidth * (1.0 / 33);
                scaler.DesiredWidth = config.Width < oneThirdX ? oneThirdX : config.Width;
                scaler.DesiredHeight = config.Height < oneThird ? oneThird : config.Height;
                return;
            }

            var fillBrush = (Brush)Application.Current.Resources["ExaSelectedItem"];
            var grid = new Canvas();
            foreach (var point in config.Points)
            {
                // Each dot is centered in its own box at (r, r) and then offset by r, so its
                // center lands on the point's position, measured from the bottom-left corner.
                var pointPreview = new PreviewDot()
                {
                    Fill = fillBrush,
                    Center = new Point(dotRadius, dotRadius)
                };
                Canvas.SetLeft(pointPreview, displayManager.DistanceToPxWidth(point.X) - dotRadius);
                Canvas.SetBottom(pointPreview, displayManager.DistanceToPxHeight(point.Y) - dotRadius);
                grid.Children.Add(pointPreview);
            }
            scaler.Content = grid;
            scaler.DesiredWidth = config.Width;
            scaler.DesiredHeight = config.Height;
        }

        /// <summary>
        /// Immutable grid description; TotalPoints is the column count times the row count, not the
        /// length of Points.
        /// </summary>
        public struct GridConfig
        {
            public Length Width { get; }
            public Length Height { get; }
            public uint CountX { get; }
            public uint CountY { get; }
            public IEnumerable<Vector2D> Points { get; }
            public uint TotalPoints => CountX * CountY;

            public GridConfig(Length width, Length height, uint countX, uint countY, IEnumerable<Vector2D> points)
            {
                Width = width;
                Height = height;
                CountX = countX;
                CountY = countY;
                Points = points;
            }
        }
    }
}
