/*
 * Holds the settings of one plot: units, name, description, handle, HSV color, visibility and
 * rendering type. The constructor sets them all, and they are exposed as internal fields to code
 * in the same assembly.
 */
using System.Windows;
using CurveAnalysisAPI;

namespace Telvanex.ProjectViewer
{
    public class PlotInput
    {
        /// <summary>
        /// Each argument is stored as given, with no check for null or empty strings.
        /// </summary>
        public PlotInput(string xUnit, string yUnit, string name, string description, string plotHandle, HSVColor color, bool isvisible, RenderingTypes renderingtype)
        {
            this.xUnit         = xUnit;
            this.yUnit         = yUnit;
            this.name          = name;
            this.description   = description;
            this.plotHandle    = plotHandle;
            this.hsvColor      = color;
            this.isVisible     = isvisible;
            this.renderingType = renderingtype;
        }
        internal string        xUnit;
        internal string        yUnit;
        internal string        name;
        internal string        description;
        internal string        plotHandle;
        internal HSVColor      hsvColor;
        internal RenderingTypes renderingType;
        internal bool          isVisible;
    }
}
