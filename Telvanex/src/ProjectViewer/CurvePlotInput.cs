using CurveAnalysisAPI;

namespace Telvanex.ProjectViewer
{
    /// <summary>
    /// A curve plot specification: the analysis that samples it and the kind of plot it is.
    /// </summary>
    public class CurvePlotInput : PlotInput
    {
        internal CalcOptions calcOption;
        internal PlotTypes plotType;

        internal CurvePlotInput(string xUnit, string yUnit, string name, string description, string plotHandle, HSVColor color, bool isvisible, RenderingTypes renderingtype, CalcOptions calcoption, PlotTypes plottype)
            : base(xUnit, yUnit, name, description, plotHandle, color, isvisible, renderingtype)
        {
            calcOption = calcoption;
            plotType = plottype;
        }
    }
}
