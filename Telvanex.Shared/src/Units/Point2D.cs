namespace Telvanex.Shared.Units;

/// <summary>
/// A point in micrometres, as stored in the printing parameters.
/// </summary>
public class Point2D
{
    public double X { get; set; }
    public double Y { get; set; }
}
