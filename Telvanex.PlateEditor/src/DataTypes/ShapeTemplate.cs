/*
 * Wraps a model Shape so it can be edited and data-bound, exposing its points as a child Pattern
 * and its size as SizeX and SizeY. Each setter writes through to the wrapped shape, raises
 * PropertyChanged and forwards the change to the parent pattern. Size changes also refresh
 * BoundingRect and the parent's ShapeSizeMM first. Changes inside the child pattern come back
 * through OnPatternModified and are forwarded upward as well.
 */
using System.ComponentModel;
using Telvanex.Shared.Units;
using Shape = Telvanex.Base.Plates.Shape;

namespace Telvanex.PlateEditor.DataTypes;

public class ShapeTemplate : IPatternParent, INotifyPropertyChanged
{
    private readonly Pattern parent;
    private Pattern points;
    public event PropertyChangedEventHandler PropertyChanged;

    private readonly Shape wrappedShape;

    public ShapeTemplate(Shape modelShape, Pattern parent)
    {
        this.wrappedShape = modelShape;
        this.parent = parent;
        // When the model has no points, Points stays null; otherwise the child pattern gets this
        // template as its parent.
        if (modelShape.Points != null)
        {
            points = new Pattern(modelShape.Points, this);
        }

        // Created once; later size edits update its Size2D in place, since the property has no
        // setter.
        BoundingRect = new BoundingRect(modelShape.Size);
    }

    public Pattern Points
    {
        get => points;
        set
        {
            if (Equals(points, value)) return;
            points = value;
            // Assigning null also clears the model's points.
            wrappedShape.Points = points?.GetWrappedModel();
            NotifyPropertyChanged();
            OnShapeModified();
        }
    }

    public Length SizeX
    {
        get => wrappedShape.Size.X;
        set
        {
            var currentSize = wrappedShape.Size;
            if (Equals(currentSize.X, value)) return;
            // Only X is replaced; for a size of 5 by 8, setting SizeX to 3 gives 3 by 8.
            wrappedShape.Size = new Size2D(value, currentSize.Y);
            NotifyPropertyChanged();
            // Runs before OnShapeModified, so the bounding rect and the parent's ShapeSizeMM
            // already hold the new size when the parent is told.
            UpdateShapeSize();
            OnShapeModified();
        }
    }

    public Length SizeY
    {
        get => wrappedShape.Size.Y;
        set
        {
            var currentSize = wrappedShape.Size;
            if (Equals(currentSize.Y, value)) return;
            wrappedShape.Size = new Size2D(currentSize.X, value);
            NotifyPropertyChanged();
            UpdateShapeSize();
            OnShapeModified();
        }
    }

    public ShapeType ShapeType => parent.ShapeType;

    public BoundingRect ParentBoundingRect => parent.BoundingRect;

    public BoundingRect BoundingRect { get; }

    public void RemovePattern(Pattern pattern)
    {
        // The template's only child pattern is Points, so removal clears it through the setter,
        // raising the usual notifications.
        Points = null;
    }

    public void OnPatternModified(bool structuralChange)
    {
        parent.OnShapeModified();
    }

    internal void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    internal Shape GetWrappedModel()
    {
        return wrappedShape;
    }

    private void UpdateShapeSize()
    {
        BoundingRect.Size2D = wrappedShape.Size;
        parent.ShapeSizeMM = wrappedShape.GetSizeMM();
    }

    private void OnShapeModified()
    {
        parent.OnShapeModified();
    }

    public Pattern GetParentPattern()
    {
        return parent;
    }
}
