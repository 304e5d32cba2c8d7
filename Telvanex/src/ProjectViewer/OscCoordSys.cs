/*
 * Coordinate system for oscillation plots that adds a fixed full Y interval and a Y scaling
 * factor, starting at 1, to the ruler information.
 */
using System.Collections.Generic;
using System.Windows.Media;
using CurveAnalysisAPI;
namespace Telvanex.ProjectViewer
{
	public class OscCoordSys : RulersInfo
	{
		public Interval FullYRange { get; }
		internal double scalingFactorY;
		internal OscCoordSys(string xUnit, string yUnit, string name, List<string> handles, GraphSide whichside, Brush brush, double yMin, double yMax) :
			base(xUnit, yUnit, name, handles, whichside, brush)
		{
			scalingFactorY = 1;
			this.FullYRange = new Interval(yMin, yMax);
		}
	}
}
