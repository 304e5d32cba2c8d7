using System.ComponentModel;
using System.Runtime.CompilerServices;
using Telvanex.Shared.Units;
using Model = Telvanex.Base.Plates;

namespace Telvanex.PlateEditor.DataTypes;

/// <summary>
/// A grid of shapes on a level, or a grid of points inside a shape (then Shape is null).
/// Position is the centre of the first copy; points are placed relative to the shape's centre.
/// </summary>
public class Pattern : IValidatable, IDeletable, INotifyPropertyChanged
{
    private static readonly Length DefaultShapeSize = Length.FromMillimeter(5);
    private static readonly Length DefaultShapeSpacing = Length.FromMillimeter(10);
    private static readonly Length DefaultPointSpacing = Length.FromMillimeter(1);

    private readonly IPatternParent parent;
    private readonly Model.Pattern model;
    private ShapeTemplate shape;
    private bool? isInvalid;

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// A new pattern: points when the parent is a shape, otherwise a circle.
    /// </summary>
    public Pattern(string name, IPatternParent parent) : this(NewModel(name, parent), parent)
    {
    }

    public Pattern(Model.Pattern model, IPatternParent parent)
    {
        this.model = model;
        this.parent = parent;
        if (model.Repeatable is Model.Shape modelShape)
        {
            shape = new ShapeTemplate(modelShape, this);
        }
    }

    public string Name
    {
        get => model.Name;
        set { if (Equals(model.Name, value)) return; model.Name = value; OnChanged(); }
    }

    public bool? IsInvalid
    {
        get => isInvalid;
        set { if (Equals(isInvalid, value)) return; isInvalid = value; NotifyPropertyChanged(); }
    }

    public ShapeTemplate Shape => shape;

    public bool IsPointPattern => model.Repeatable is Model.Point;

    /// <summary>
    /// Switching keeps the size and the points of the shape.
    /// </summary>
    public ShapeType ShapeType
    {
        get => ((Model.Shape)model.Repeatable).GetShapeType();
        set
        {
            if (shape == null || ShapeType == value) return;
            var old = (Model.Shape)model.Repeatable;
            Model.Shape next = value == ShapeType.Circle ? new Model.Ellipse(old.Size) : new Model.Rectangle(old.Size);
            next.Points = old.Points;
            model.Repeatable = next;
            shape = new ShapeTemplate(next, this);
            NotifyPropertyChanged(nameof(Shape));
            OnChanged();
        }
    }

    public BoundingRect BoundingRect => parent.BoundingRect;

    /// <summary>
    /// The shape's size in millimetres. It lives in the shape; setting it only tells the view.
    /// </summary>
    public System.Windows.Size ShapeSizeMM
    {
        get => shape == null ? default : shape.GetWrappedModel().GetSizeMM();
        set => NotifyPropertyChanged();
    }

    public Length XPosition
    {
        get => model.Position.X;
        set { if (value == XPosition) return; model.Position = new Model.PlatePos2D(value, YPosition); OnChanged(); }
    }

    public Length YPosition
    {
        get => model.Position.Y;
        set { if (value == YPosition) return; model.Position = new Model.PlatePos2D(XPosition, value); OnChanged(); }
    }

    public Length XSpacing
    {
        get => model.XSpacing;
        set { if (value == XSpacing) return; model.XSpacing = value; OnChanged(); }
    }

    public Length YSpacing
    {
        get => model.YSpacing;
        set { if (value == YSpacing) return; model.YSpacing = value; OnChanged(); }
    }

    public int XRepetition
    {
        get => model.XRepetition;
        set { if (value == XRepetition) return; model.XRepetition = value; OnChanged(); }
    }

    public int YRepetition
    {
        get => model.YRepetition;
        set { if (value == YRepetition) return; model.YRepetition = value; OnChanged(); }
    }

    /// <summary>
    /// Moves the grid so that its middle lies on the middle of the parent's area.
    /// </summary>
    public void CenterPattern()
    {
        var area = parent.BoundingRect;
        XPosition = (area.RangeX.Min + area.RangeX.Max) / 2d - XSpacing * ((XRepetition - 1) / 2d);
        YPosition = (area.RangeY.Min + area.RangeY.Max) / 2d - YSpacing * ((YRepetition - 1) / 2d);
    }

    public void OnShapeModified()
    {
        parent.OnPatternModified(false);
    }

    public void Delete()
    {
        parent.RemovePattern(this);
    }

    public void Accept(IPlateVisitor visitor)
    {
        visitor.Visit(this);
    }

    internal Model.Pattern GetWrappedModel()
    {
        return model;
    }

    private static Model.Pattern NewModel(string name, IPatternParent parent)
    {
        if (parent is ShapeTemplate)
        {
            return new Model.Pattern(name, new Model.Point()) { XSpacing = DefaultPointSpacing, YSpacing = DefaultPointSpacing };
        }
        return new Model.Pattern(name, new Model.Ellipse(new Size2D(DefaultShapeSize, DefaultShapeSize)))
        {
            Position = new Model.PlatePos2D(DefaultShapeSize, DefaultShapeSize),
            XSpacing = DefaultShapeSpacing,
            YSpacing = DefaultShapeSpacing,
        };
    }

    /// <summary>
    /// Raises the caller's name and marks the plate changed.
    /// </summary>
    private void OnChanged([CallerMemberName] string name = "")
    {
        NotifyPropertyChanged(name);
        parent.OnPatternModified(false);
    }

    private void NotifyPropertyChanged([CallerMemberName] string name = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
