namespace Telvanex.ProjectViewer
{
    #region Using directives.
    using System.Windows.Media;
    using CurveAnalysisAPI;
    #endregion

    /// <summary>
    /// Class for representing static info regarding all plots.
    /// </summary>
    public class StaticInfo
    {
        /// <summary>
        /// Gets or sets a value indicating the calculation options (i.e. what will be calculated).
        /// </summary>
        public CalcOptions CalcOption { get; set; }

        /// <summary>
        /// Gets or sets a value indicating the plot type (i.e. what info does the plot show).
        /// </summary>
        public PlotTypes PlotType { get; set; }

        /// <summary>
        /// Gets or sets a value indicating the rendering options in what way will data be drawn.
        /// </summary>
        public RenderingTypes RenderingType { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to indicate if plot is visible or not.
        /// </summary>
        public bool IsVisible { get; set; }

        /// <summary>
        /// Gets or sets a value indicating the name tag as displayed in the rulers only.
        /// </summary>
        public string DataName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating the Handle as taken from the renderer.
        /// </summary>
        public string Handle { get; set; }

        /// <summary>
        /// Gets or sets a value indicating the rendering color as displayed in the rulers.
        /// </summary>
        public Brush RenderingColor { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="StaticInfo"/> class.
        /// </summary>
        public StaticInfo()
        {
            // Handle is left null here, whereas DataName starts empty. WhiteSmoke is a shared,
            // frozen brush from Brushes.
            this.CalcOption = CalcOptions.None;
            this.PlotType = PlotTypes.None;
            this.RenderingType = RenderingTypes.None;
            this.IsVisible = true;
            this.DataName = string.Empty;
            this.RenderingColor = Brushes.WhiteSmoke;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StaticInfo"/> class.
        /// </summary>
        /// <param name="otherinfo">The value for the other info.</param>
        public StaticInfo(StaticInfo otherinfo)
        {
            // This is a shallow copy: both instances share the same RenderingColor brush object. A
            // change to a brush that is not frozen therefore shows in both.
            this.CalcOption = otherinfo.CalcOption;
            this.PlotType = otherinfo.PlotType;
            this.RenderingType = otherinfo.RenderingType;
            this.IsVisible = otherinfo.IsVisible;
            this.DataName = otherinfo.DataName;
            this.Handle = otherinfo.Handle;
            this.RenderingColor = otherinfo.RenderingColor;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StaticInfo"/> class.
        /// </summary>
        /// <param name="curveinfo">The value for the curve info.</param>
        public StaticInfo(CurveInfo curveinfo)
        {
            // Copies the curve's nested StaticInfo field by field, in the same way as the copy
            // constructor. curveinfo.StaticInfo must not be null.
            this.CalcOption = curveinfo.StaticInfo.CalcOption;
            this.PlotType = curveinfo.StaticInfo.PlotType;
            this.RenderingType = curveinfo.StaticInfo.RenderingType;
            this.IsVisible = curveinfo.StaticInfo.IsVisible;
            this.DataName = curveinfo.StaticInfo.DataName;
            this.Handle = curveinfo.StaticInfo.Handle;
            this.RenderingColor = curveinfo.StaticInfo.RenderingColor;
        }
    }
}
