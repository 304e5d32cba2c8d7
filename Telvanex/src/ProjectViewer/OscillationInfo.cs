/*
 * Describes one oscillation data series: name, handle, visibility, starting visible, and rendering
 * info built with an empty point list and a color taken from the given HSV color through
 * ColorHelpers.
 */
using CurveAnalysisAPI;
using Telvanex.Base.Resources;
using System.Collections.Generic;
using System.Windows;

namespace Telvanex.ProjectViewer;

public class OscillationInfo
{
    public RenderingInfo RenderingInfo { get; set; }
    public bool IsVisible { get; set; }
    public string DataName { get; set; }
    public string Handle { get; set; }


    public OscillationInfo(string name, string handle, HSVColor hsvcolor, RenderingTypes renderingtype)
    {
        IsVisible = true;
        DataName = name;
        Handle = handle;

        RenderingInfo = new RenderingInfo(new List<Point>(), ColorHelpers.HueToByte(hsvcolor), renderingtype, handle, false);
    }
}
