/*
 * A list of RenderingInfo entries. Each call to AddCurveToRendering appends one, built from
 * subsampled points, brush bytes and drawing options.
 */
using System.Collections.Generic;
using System.Windows;

namespace Telvanex.ProjectViewer
{
    public class PlotPackage : List<RenderingInfo>
    {
        internal void AddCurveToRendering(List<Point> subsampled, byte[] brush, RenderingTypes renderingtype, string acqPhase, bool drawadhesion)
        {
            base.Add(new RenderingInfo(subsampled, brush, renderingtype, acqPhase, drawadhesion));
        }
    }
}
