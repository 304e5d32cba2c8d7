/*
 * Show builds a grid of translucent red cells, starts a one-second timer and places the grid in
 * the unscaled video view; Hide stops the timer and removes the grid. IsActive just reports
 * whether the grid exists, so repeated Show or Hide calls do nothing. Each Update places every
 * cell's centre around the current stage position and shows the cell only when that point is
 * outside the sample area.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Telvanex.Devices;
using Telvanex.Shared.Units;

namespace Telvanex.Tools
{
    /// <summary>
    /// Toggles a shading over the parts of the video image that lie outside the sample area of the
    /// plates. The image is checked as a grid of cells once a second; image y grows downwards, stage y upwards.
    /// </summary>
    internal class AccessiblePlateAreaTool : ToggleTool
    {
        /// <summary>
        /// Cells per side: 400 cells in all, each 1/20 of the visible width and height.
        /// </summary>
        private const int Cells = 20;
        private readonly DisplayManager displayManager;
        private readonly DeviceManager deviceManager;
        private readonly Worktable.Worktable worktable;
        private Grid visual;
        private DispatcherTimer timer;

        public AccessiblePlateAreaTool(ToolPool toolPool, DisplayManager displayManager, DeviceManager deviceManager, Worktable.Worktable worktable,
            InstrumentController.InstrumentController instrumentController, Canvas iconData)
            : base(toolPool, "AccessiblePlateArea", "Show accessible plate area", iconData, true)
        {
            this.displayManager = displayManager;
            this.deviceManager = deviceManager;
            this.worktable = worktable;
        }

        public override bool IsActive
        {
            get => visual != null;
            set
            {
                if (value) Show();
                else Hide();
            }
        }

        public override bool Show()
        {
            if (visual != null)
                return true;
            visual = new Grid { IsHitTestVisible = false };
            for (int i = 0; i < Cells; i++)
            {
                visual.RowDefinitions.Add(new RowDefinition());
                visual.ColumnDefinitions.Add(new ColumnDefinition());
            }
            for (int row = 0; row < Cells; row++)
                for (int column = 0; column < Cells; column++)
                {
                    var cell = new Rectangle { Fill = new SolidColorBrush(Color.FromArgb(70, 255, 0, 0)) };
                    Grid.SetRow(cell, row);
                    Grid.SetColumn(cell, column);
                    visual.Children.Add(cell);
                }
            // Update also runs once right away so the shading is right before the first tick.
            timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += (s, e) => Update();
            timer.Start();
            Update();
            ToolPool.GetViewManager<VideoToolManager>().Show(visual, VideoToolMode.Unscaled);
            NotifyPropertyChanged(nameof(IsActive));
            return true;
        }

        public override void Hide()
        {
            if (visual == null)
                return;
            timer.Stop();
            ToolPool.GetViewManager<VideoToolManager>().Hide(visual, VideoToolMode.Unscaled);
            visual = null;
            NotifyPropertyChanged(nameof(IsActive));
        }

        private void Update()
        {
            // Until the bot, the display values and the active camera coordinates are all
            // available, every cell is hidden.
            bool known = deviceManager.IsBotReady && displayManager.HasValues && worktable.ActiveCameraCoordinates != null;
            Pos2D centre = default;
            if (known)
            {
                var stage = deviceManager.Bot.GetCurrentStagePos();
                // The stage position is converted from the active camera's coordinates into stage
                // coordinates, in which the cell offsets below are added.
                centre = new Pos2D(stage.X, stage.Y, worktable.ActiveCameraCoordinates).To(worktable.StageCoordinates);
            }
            Length width = known ? displayManager.VisibleAreaWidth : Length.Zero, height = known ? displayManager.VisibleAreaHeight : Length.Zero;
            foreach (UIElement cell in visual.Children)
            {
                // Offsets of the cell centre from the image centre as fractions of the visible
                // size, -0.475 to 0.475; fy is negated because rows grow downwards. E.g. column 0
                // gives (0 + 0.5) / 20 - 0.5 = -0.475, and row 0 gives fy = +0.475, the upper
                // edge.
                double fx = (Grid.GetColumn(cell) + 0.5) / Cells - 0.5, fy = 0.5 - (Grid.GetRow(cell) + 0.5) / Cells;
                cell.Visibility = known && !worktable.IsStagePosInSampleArea(centre.Translate(width * fx, height * fy))
                    ? Visibility.Visible : Visibility.Hidden;
            }
        }
    }
}
