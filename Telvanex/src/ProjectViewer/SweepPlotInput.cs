namespace Telvanex.ProjectViewer
{
    /// <summary>
    /// Class for specifying a sweep plot specification.
    /// </summary>
    public class SweepPlotInput : PlotInput
    {
        /// <summary>
        /// Value for determining the plot's type.
        /// </summary>
        internal PlotInputTypes plotInputType;

        /// <summary>
        /// Initializes a new instance of the <see cref="SweepPlotInput"/> class.
        /// </summary>
        /// <param name="xUnit">The x unit.</param>
        /// <param name="yUnit">The y unit.</param>
        /// <param name="name">The name.</param>
        /// <param name="description">The description rendered in rulers.</param>
        /// <param name="plotHandle">The handle of the plot area.</param>
        /// <param name="color">The color that is used to draw the plot in HSV.</param>
        /// <param name="isvisible">If true, plot gets drawn initially in thermal mode.</param>
        /// <param name="renderingtype">The value for the scaling type.</param>
        /// <param name="plotinputtype">The value for the plot input type.</param>
        internal SweepPlotInput(string xUnit, string yUnit, string name, string description, string plotHandle, HSVColor color, bool isvisible, RenderingTypes renderingtype, PlotInputTypes plotinputtype)
      : base(xUnit, yUnit, name, description, plotHandle, color, isvisible, renderingtype)
        {
            // Only the input type is stored here; every other argument goes to the base
            // constructor unchanged. The sweep content creates its single input as
            // PlotInputTypes.Curve with RenderingTypes.Lines.
            this.plotInputType = plotinputtype;
        }
    }
}
