/*
 * Wraps one level of the plate model and mirrors its patterns in an observable collection for the
 * view. Adding or removing a pattern changes the model list and the collection together, then
 * reports to the owning plate, which marks unsaved changes and revalidates. As the parent of its
 * patterns it hands them the plate's area.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Model = Telvanex.Base.Plates;

namespace Telvanex.PlateEditor.DataTypes;

/// <summary>
/// A content level of the edited plate, holding its shape patterns.
/// </summary>
public class ZLayer : IValidatable, IDeletable, IPatternParent, INotifyPropertyChanged
{
    private readonly UserPlate plate;
    private bool? isInvalid;

    public event PropertyChangedEventHandler PropertyChanged;

    public ZLayer(Model.ZLayer model, UserPlate plate)
    {
        Model = model;
        this.plate = plate;
        // Each pattern gets this level as parent, so its edits come back through
        // OnPatternModified.
        Patterns = new ObservableCollection<Pattern>(model.Patterns.Select(p => new Pattern(p, this)));
    }

    public string Name
    {
        get => Model.Name;
        set
        {
            if (Equals(Model.Name, value)) return;
            Model.Name = value;
            NotifyPropertyChanged();
            plate.OnModified();
        }
    }

    public bool? IsInvalid
    {
        get => isInvalid;
        set { if (Equals(isInvalid, value)) return; isInvalid = value; NotifyPropertyChanged(); }
    }

    public ObservableCollection<Pattern> Patterns { get; }

    /// <summary>
    /// Patterns on a level are placed within the whole plate, from zero to its size.
    /// </summary>
    public BoundingRect BoundingRect => plate.BoundingRect;

    internal Model.ZLayer Model { get; }

    public void AddPattern(string name)
    {
        // This level is not a shape template, so the new pattern starts as a circle grid.
        var pattern = new Pattern(name, this);
        // The model list and the collection must change together, or saving and the view would
        // disagree.
        Model.Patterns.Add(pattern.GetWrappedModel());
        Patterns.Add(pattern);
        OnPatternModified(true);
    }

    public void RemovePattern(Pattern pattern)
    {
        Model.Patterns.Remove(pattern.GetWrappedModel());
        Patterns.Remove(pattern);
        OnPatternModified(true);
    }

    public void OnPatternModified(bool structuralChange)
    {
        // Every change here sets the plate's HasChanges and starts a new validation that cancels
        // the running one.
        plate.OnModified();
    }

    public Pattern GetParentPattern()
    {
        return null;
    }

    public void Delete()
    {
        plate.RemoveLayer(this);
    }

    public void Accept(IPlateVisitor visitor)
    {
        visitor.Visit(this);
    }

    private void NotifyPropertyChanged([CallerMemberName] string name = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
