/*
 * Holds the data a plot needs before drawing. PlotContent is an abstract base that pairs an AcqCol
 * and a list of PlotInput curve settings with its own CurveAnalyzerWrapper, and releases that
 * wrapper through the standard dispose pattern. PlotIntervals converts between BetaPlotRanges and
 * a pair of Interval values, and rejects ranges that lack either bound on an axis. PlotPackage
 * collects RenderingInfo entries in the order they are added.
 */
using CurveAnalysisAPI;
using Telvanex.Shared.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Telvanex.ProjectViewer;

public class OscTextualSummary
{
    public string LatestValue { get; set; }

    public Brush TextBrush { get; set; }
}

public abstract class PlotContent : IDisposable
{
    private bool disposed;

    internal int id;

    internal AcqCol acqCol;

    internal List<PlotInput> plotInputs;

    internal CurveAnalyzerWrapper wrapper;

    internal List<BetaPlotRanges> plotRanges;

    /// <summary>
    /// Chains to the main constructor with a new empty curve list, so plotInputs is never null
    /// after construction.
    /// </summary>
    protected PlotContent(AcqCol acqcol, int i) : this(new List<PlotInput>(), acqcol, i)
    {
    }
    protected PlotContent(List<PlotInput> plotinputs, AcqCol acqcol, int i)
    {
        this.id = i;
        // Each instance gets its own wrapper, which Dispose(true) releases.
        wrapper = new CurveAnalyzerWrapper();
        acqCol = acqcol;
        plotInputs = plotinputs;
    }

    /// <summary>
    /// Derived classes reduce their data for a target pixel width and height within the given
    /// coordinate ranges; the return type is left as object.
    /// </summary>
    internal abstract object SubSampleData(uint pxWidth, uint pxHeight, CoordSysInfo plotRanges, string plothandle);

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The disposed flag makes repeated calls do nothing. The wrapper is released only when
    /// disposing is true.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposed)
            return;

        if (disposing)
            wrapper.Dispose();

        disposed = true;
    }
}

public class PlotInput
{
    internal string xUnit;
    internal string yUnit;
    internal string name;
    internal string description;
    internal string plotHandle;
    internal HSVColor hsvColor;
    internal RenderingTypes renderingType;
    internal bool isVisible;
    public PlotInput(string xUnit, string yUnit, string name, string description, string plotHandle, HSVColor color, bool isvisible, RenderingTypes renderingtype)
    {
        this.xUnit = xUnit;
        this.yUnit = yUnit;
        this.name = name;
        this.description = description;
        this.plotHandle = plotHandle;
        this.hsvColor = color;
        isVisible = isvisible;
        renderingType = renderingtype;
    }
}

public struct PlotIntervals
{
    public Interval IntervalZ;
    public Interval IntervalV;
    public PlotIntervals(Interval myZInterval, Interval myVInterval)
    {
        IntervalZ = new Interval(myZInterval.Min, myZInterval.Max);
        IntervalV = new Interval(myVInterval.Min, myVInterval.Max);
    }
    /// <summary>
    /// Both bounds on an axis must be set. X is checked first, so if both axes are empty the X
    /// message is the one thrown.
    /// </summary>
    public PlotIntervals(BetaPlotRanges ranges)
    {
        if (ranges.PlotXmin.HasValue && ranges.PlotXmax.HasValue)
        {
            IntervalZ = new Interval(ranges.PlotXmin.Value, ranges.PlotXmax.Value);
        }
        else
            throw new ArgumentException($"PlotRanges used to initialize PlotIntervals have empty X-members.", nameof(ranges));
        if (ranges.PlotYmin.HasValue && ranges.PlotYmax.HasValue)
        {
            IntervalV = new Interval(ranges.PlotYmin.Value, ranges.PlotYmax.Value);
        }
        else
            throw new ArgumentException($"PlotRanges used to initialize PlotIntervals have empty Y-members.", nameof(ranges));
    }
    /// <summary>
    /// Reverses the BetaPlotRanges constructor. PlotIntervals stores no units, so the caller
    /// supplies them.
    /// </summary>
    public static BetaPlotRanges ConvertToSpr(PlotIntervals value, string xunit, string yunit)
    {
        return new BetaPlotRanges(value.IntervalZ.Min, value.IntervalZ.Max, value.IntervalV.Min, value.IntervalV.Max, xunit, yunit);
    }
}
public class PlotPackage : List<RenderingInfo>
{
    internal void AddCurveToRendering(List<System.Windows.Point> subsampled, byte[] brush, RenderingTypes renderingtype, string acqPhase, bool drawadhesion)
    {
        Add(new RenderingInfo(subsampled, brush, renderingtype, acqPhase, drawadhesion));
    }
}
