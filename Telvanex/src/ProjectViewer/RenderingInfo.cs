using System.Collections.Generic;
using System.Windows;

namespace Telvanex.ProjectViewer;

/// <summary>
/// Holds one curve for rendering: a private copy of the points, its brush data, style and name.
/// </summary>
public class RenderingInfo
{
    internal List<Point> pointsToBeRendered;

    /// <summary>
    /// Gets or sets the used rendering style.
    /// </summary>
    public byte[] RenderingBrush { get; set; }

    /// <summary>
    /// Gets or sets the name of the series.
    /// </summary>
    public string CurveName { get; set; }

    internal RenderingTypes renderingType;
    internal bool drawAdhesionRegion;

    internal RenderingInfo(List<Point> subsampled, byte[] brush, RenderingTypes renderingtype, string acqPhase, bool drawadhesion)
    {
        // The points are copied, so later changes to the caller's list do not affect what is
        // rendered.
        pointsToBeRendered = new List<Point>(subsampled);
        RenderingBrush = brush;
        renderingType = renderingtype;
        // The curve name is taken from the acquisition phase argument.
        CurveName = acqPhase;
        drawAdhesionRegion = drawadhesion;
    }
}
