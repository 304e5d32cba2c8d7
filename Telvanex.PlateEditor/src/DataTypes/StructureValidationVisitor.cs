/*
 * Checks a UserPlate on a background task by visiting its layers and patterns, collecting issues.
 * Shape counts are summed per pattern, per layer and per plate and checked against a limit of 384,
 * reporting only the first element that exceeds it. A geometry check then runs with a cancellation
 * token. A new ValidateAsync may start only after the previous run has cleared the token source.
 */
using Telvanex.Base.Controls;

namespace Telvanex.PlateEditor.DataTypes;

class StructureValidationVisitor(UserPlate plate) : IPlateVisitor, IDisposable
{
    private readonly UserPlate target = plate;
    /// <summary>
    /// Reset replaces the list at each run, so a list returned earlier is not changed by later
    /// runs.
    /// </summary>
    private IList<IErrorProvider> issues = new List<IErrorProvider>();
    /// <summary>
    /// Non-null only while a run is in progress; ValidateAsync uses this as its busy flag.
    /// </summary>
    private CancellationTokenSource tokenSource;

    // Running count of all shapes visited so far.
    private int globalShapeCount;

    // We just add one single issue entry at the first time it occurs
    private StructuralIssue? shapeCountIssue;

    public void CancelValidation()
    {
        tokenSource?.Cancel();
    }

    public Task<IList<IErrorProvider>> ValidateAsync()
    {
        if (tokenSource != null) throw new InvalidOperationException(
            "validation must be canceled before a new validation can start");

        tokenSource = new CancellationTokenSource();
        return Task.Run(Validate);
    }

    public void Visit(Pattern pattern)
    {
        // For example, 20 by 20 repetitions give 400 shapes, which exceeds 384 at the pattern
        // level.
        var shapeCount = pattern.YRepetition * pattern.XRepetition;
        ValidateShapeCount(pattern, shapeCount);
        globalShapeCount += shapeCount;
    }

    public void Visit(ZLayer layer)
    {
        // Count how many shapes before this layer was touched so far so we know how many were added by this layer 
        var preLayerCount = globalShapeCount;

        foreach (var pattern in layer.Patterns)
        {
            pattern.Accept(this);
        }

        // Subtracting the layer count before from the current count gives us the number of shapes in this layer
        ValidateShapeCount(layer, globalShapeCount - preLayerCount);
    }

    private void ValidateShapeCount(IValidatable current, int shapeCount)
    {
        // Only the first element over the limit is flagged. With two patterns of 200 in one layer,
        // neither pattern is flagged, but the layer (400) is.
        if (shapeCount > 384 && !shapeCountIssue.HasValue)
        {
            shapeCountIssue = new StructuralIssue(current.Name,
                $"More than {384} shapes per plate are not supported. Please use a point pattern instead.");
            issues.Add(shapeCountIssue.Value);
            current.IsInvalid = true;
        }
    }

    public void Visit(UserPlate plate)
    {
        foreach (var zLayer in plate.Layers)
        {
            zLayer.Accept(this);
        }

        // The plate total includes every layer visited.
        ValidateShapeCount(plate, globalShapeCount);
        ValidateGeometry(plate);
    }

    private void ValidateGeometry(UserPlate plate)
    {
        // Passes the token so CancelValidation can reach the geometry check.
        var geometryValid = plate.ValidateModel(tokenSource.Token);
        if (!geometryValid)
        {
            issues.Add(
                new StructuralIssue(plate.Name, "Some shapes overlap, do not fit within the plate boundaries or they are not reachable by the probe"));
            plate.IsInvalid = true;
        }
    }

    private IList<IErrorProvider> Validate()
    {
        Reset();

        try
        {
            target.Accept(this);
        }
        catch
        {
            // On any failure the plate is marked invalid, and the exception reaches whoever awaits
            // the task.
            target.IsInvalid = true;
            throw;
        }
        finally
        {
            // Cleared whatever the outcome, so a new ValidateAsync can start.
            tokenSource = null;
        }

        return issues;
    }

    private void Reset()
    {
        shapeCountIssue = null;
        globalShapeCount = 0;
        issues = new List<IErrorProvider>();
        // Null means the result is not known while the run is in progress.
        target.IsInvalid = null;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Only a run still in progress holds a token source, since each finished run clears
            // it.
            tokenSource?.Dispose();
        }
    }
}
