namespace Telvanex.ProjectViewer
{
    #region Using directives.
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using System.Windows.Media;
    using CurveAnalysisAPI;
    #endregion

    /// <summary>
    /// Class for defining the available units in the Ruler.
    /// </summary>
    public class RulersInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// Color definition.
        /// </summary>
        private Brush renderingColor;

        #region Events.

        /// <summary>
        /// Implementation of the event.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        /// <summary>
        /// Gets or sets a value indicating the graphs unit on x-axis.
        /// </summary>
        public string GraphUnitX { get; set; }

        /// <summary>
        /// Gets or sets a value indicating the graphs unit on y-axis.
        /// </summary>
        public string GraphUnitY { get; set; }

        /// <summary>
        /// X value range in units corresponding to GraphUnitX.
        /// </summary>
        public Interval PlottedXRange { get; set; }

        /// <summary>
        /// The Y value corresponding to the unit mode corresponding to the graph in that mode.
        /// </summary>
        public Interval PlottedYRange { get; set; }

        /// <summary>
        /// The region offset on x-axis.
        /// </summary>
        public string RegionOffsetX { get; set; }

        /// <summary>
        /// The region offset on y-axis.
        /// </summary>
        public string RegionOffsetY { get; set; }

        /// <summary>
        /// The name of the ruler.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The list of a plots handle in the plot. Needed for renderer to find the plot.
        /// </summary>
        public List<string> Handles { get; set; }

        /// <summary>
        /// Which side is the ruler on.
        /// </summary>
        public GraphSide WhichSide { get; set; }

        /// <summary>
        /// Gets or sets the color in which the rulers strokecolor and texts are rendered in.
        /// </summary>
        public Brush RenderingColor
        {
            get { return this.renderingColor; }

            set
            {
                // A null brush is ignored and the previous colour is kept.
                if (value == null)
                {
                    return;
                }

                this.renderingColor = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to indicate if plot is visible or not.
        /// </summary>
        public bool IsVisible { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="RulersInfo"/> class.
        /// </summary>
        /// <param name="xUnit">The X axis unit.</param>
        /// <param name="yUnit">The Y axis unit.</param>
        /// <param name="name">The name.</param>
        /// <param name="handles">The handles.</param>
        /// <param name="whichside">The side of the plot where the ruler is.</param>
        /// <param name="brush">The colour of the ruler belonging to the plot.</param>
        public RulersInfo(string xUnit, string yUnit, string name, List<string> handles, GraphSide whichside, Brush brush)
        {
            this.GraphUnitX = xUnit;
            this.GraphUnitY = yUnit;
            this.Name = name;
            this.Handles = handles;
            this.RenderingColor = brush;
            // The setter stores the reference passed in, so Freeze makes the caller's brush
            // instance read-only as well.
            this.RenderingColor.Freeze();
            this.IsVisible = true;
            this.WhichSide = whichside;
            // Ranges start with zero width and the offsets start empty until the first update.
            this.PlottedXRange = new (0, 0);
            this.PlottedYRange = new (0, 0);
            this.RegionOffsetX = string.Empty;
            this.RegionOffsetY = string.Empty;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RulersInfo"/> class.
        /// Contructor for just one plot that needs a ruler and a curve handle.
        /// </summary>
        /// <param name="coordbeta">The value parameter for the coordinate beta.</param>
        internal RulersInfo(CoordSysInfo coordbeta)
        {
            this.GraphUnitX = coordbeta.GraphUnitX;
            this.GraphUnitY = coordbeta.GraphUnitY;
            this.WhichSide = coordbeta.WhichSide;
            this.RenderingColor = coordbeta.RenderingColor;
            this.IsVisible = coordbeta.IsVisible;
            this.Handles = coordbeta.Handles;
            this.Name = coordbeta.Name;

            // .Value throws if the displayed range has no minimum or maximum. The range is
            // multiplied by the scaling factor to get display units.
            this.PlottedXRange = new (coordbeta.displayedRanges.PlotXmin.Value, coordbeta.displayedRanges.PlotXmax.Value);
            this.PlottedXRange *= coordbeta.scalingFactorX;

            this.PlottedYRange = new (coordbeta.displayedRanges.PlotYmin.Value, coordbeta.displayedRanges.PlotYmax.Value);
            this.PlottedYRange *= coordbeta.scalingFactorY;

            // The offsets read the scaled ranges, so they must be computed after both ranges are
            // set.
            this.UpdateRegionOffsetX();
            this.UpdateRegionOffsetY();
        }

        /// <summary>
        /// Updates the range on the x-axis.
        /// </summary>
        /// <param name="plottedRange">The value for the plotted interval range.</param>
        /// <param name="scalingfactor">The value for the scaling factor.</param>
        public void UpdateRangeX(Interval plottedRange, double scalingfactor)
        {
            // The range is set first, then the offset, then the notification, so listeners see a
            // range and offset that belong together.
            this.PlottedXRange = plottedRange * scalingfactor;
            this.UpdateRegionOffsetX();
            this.Notify(nameof(this.PlottedXRange));
        }

        /// <summary>
        /// Updates the range on the x-axis.
        /// </summary>
        /// <param name="plottedRange">The value for the plotted interval range.</param>
        /// <param name="scalingfactor">The value for the scaling factor.</param>
        public void UpdateRangeX(BetaPlotRanges plottedRange, double scalingfactor)
        {
            // Same order as the Interval overload, starting from the nullable bounds, where .Value
            // throws if a bound is missing.
            this.PlottedXRange = new (plottedRange.PlotXmin.Value, plottedRange.PlotXmax.Value);
            this.PlottedXRange *= scalingfactor;
            this.UpdateRegionOffsetX();
            this.Notify(nameof(this.PlottedXRange));
        }

        /// <summary>
        /// Updates the range on the y-axis.
        /// </summary>
        /// <param name="plottedRange">The value for the plotted range.</param>
        /// <param name="scalingfactor">The value for the scaling factor.</param>
        public void UpdateRangeY(Interval plottedRange, double scalingfactor)
        {
            this.PlottedYRange = plottedRange * scalingfactor;
            this.UpdateRegionOffsetY();
            this.Notify(nameof(this.PlottedYRange));
            // Also raises GraphUnitY, although it is not changed here, so the unit label re-reads
            // along with the new range.
            this.Notify(nameof(this.GraphUnitY));
        }

        /// <summary>
        /// Updates the range on the x and y-axis.
        /// </summary>
        /// <param name="coordsystem">The value for the coordinate system.</param>
        internal void UpdateRangeXY(CoordSysInfo coordsystem)
        {
            // Same sequence as the single-axis updates, applied to x and then y.
            this.PlottedXRange = new(coordsystem.displayedRanges.PlotXmin.Value, coordsystem.displayedRanges.PlotXmax.Value);
            this.PlottedXRange *= coordsystem.scalingFactorX;
            this.UpdateRegionOffsetX();
            this.Notify(nameof(this.PlottedXRange));

            this.PlottedYRange = new (coordsystem.displayedRanges.PlotYmin.Value, coordsystem.displayedRanges.PlotYmax.Value);
            this.PlottedYRange *= coordsystem.scalingFactorY;
            this.UpdateRegionOffsetY();
            this.Notify(nameof(this.PlottedYRange));
        }

        /// <summary>
        /// Updates the visibility.
        /// </summary>
        /// <param name="isvisible">If false, hides the plot, otherwise it shows it.</param>
        internal void UpdateVisibility(bool isvisible)
        {
            this.IsVisible = isvisible;
            this.Notify(nameof(this.IsVisible));
        }

        /// <summary>
        /// Updates the y-axis unit.
        /// </summary>
        /// <param name="graphunity">The value for the graploted unit on the y-axis.</param>
        internal void UpdateUnitY(string graphunity)
        {
            this.GraphUnitY = graphunity;
            this.Notify(nameof(this.GraphUnitY));
        }

        /// <summary>
        /// Updates the region offset on the x-axis.
        /// </summary>
        public void UpdateRegionOffsetX()
        {
            // The offset is PlottedXRange.Min truncated toward zero to a power-of-ten step derived
            // from the range width. Example: with decrement -2 and Min 1234.5, 10^3 *
            // Truncate(1.2345) = 1000, shown as +1000. A Min of -1234.5 gives -1000.
            int decrement = HelperFunctions.FindIncr(this.PlottedXRange.Range);
            double valuetoDisplay = System.Math.Pow(10, -decrement + 1) * System.Math.Truncate(this.PlottedXRange.Min * System.Math.Pow(10, decrement - 1));
            // Non-negative values, zero included, get an explicit plus sign. G8 keeps at most
            // eight significant digits.
            this.RegionOffsetX = valuetoDisplay < 0 ? valuetoDisplay.ToString("G8") : "+" + valuetoDisplay.ToString("G8");
            this.Notify(nameof(this.RegionOffsetX));
        }

        /// <summary>
        /// Updates the region offset on the y-axis.
        /// </summary>
        public void UpdateRegionOffsetY()
        {
            // Same rule as the x-axis offset, applied to PlottedYRange.
            int decrement = HelperFunctions.FindIncr(this.PlottedYRange.Range);
            double valueToDisplay = System.Math.Pow(10, -decrement + 1) * System.Math.Truncate(this.PlottedYRange.Min * System.Math.Pow(10, decrement - 1));
            this.RegionOffsetY = valueToDisplay < 0 ? valueToDisplay.ToString("G8") : "+" + valueToDisplay.ToString("G8");
            this.Notify(nameof(this.RegionOffsetY));
        }

        /// <summary>
        /// Implementation of the notification.
        /// </summary>
        /// <param name="propertyName">
        /// The name parameter [optional].
        /// </param>
        private void Notify([CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
