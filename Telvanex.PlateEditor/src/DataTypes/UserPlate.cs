using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using Telvanex.Base.Controls;
using Model = Telvanex.Base.Plates;

namespace Telvanex.PlateEditor.DataTypes;

/// <summary>
/// The plate being edited. Wraps the plate model, tracks unsaved changes and revalidates after
/// every change.
/// </summary>
public class UserPlate : IValidatable, INotifyPropertyChanged
{
    private readonly Model.UserPlate model;
    private bool? isInvalid;
    private bool hasChanges;
    private bool isValidating;
    private string filePath;
    private IList<IErrorProvider> plateIssues = new List<IErrorProvider>();
    private StructureValidationVisitor validator;
    // Runs may end on another thread than the one starting the next.
    private readonly object validatorLock = new();

    public event PropertyChangedEventHandler PropertyChanged;

    public UserPlate(string name) : this(new Model.UserPlate(name))
    {
    }

    private UserPlate(Model.UserPlate model)
    {
        this.model = model;
        BoundingRect = new BoundingRect(model.Size.X / 2d, model.Size.Y / 2d, model.Size.X, model.Size.Y);
        Layers = new ObservableCollection<ZLayer>(model.Layers.Select(l => new ZLayer(l, this)));
    }

    public string Name
    {
        get => model.Name;
        set
        {
            if (Equals(model.Name, value)) return;
            model.Name = value;
            NotifyPropertyChanged();
            OnModified();
        }
    }

    public bool? IsInvalid
    {
        get => isInvalid;
        set { if (Equals(isInvalid, value)) return; isInvalid = value; NotifyPropertyChanged(); }
    }

    /// <summary>
    /// Null until the plate was saved or opened.
    /// </summary>
    public string FilePath
    {
        get => filePath;
        private set { filePath = value; NotifyPropertyChanged(); }
    }

    /// <summary>
    /// The file name (without extension) when the plate lives in the control software's plates
    /// folder, otherwise null.
    /// </summary>
    public string ManagedFileName { get; private set; }

    public bool HasChanges
    {
        get => hasChanges;
        set { if (hasChanges == value) return; hasChanges = value; NotifyPropertyChanged(); }
    }

    public bool IsValidating
    {
        get => isValidating;
        private set { if (isValidating == value) return; isValidating = value; NotifyPropertyChanged(); }
    }

    public IList<IErrorProvider> PlateIssues
    {
        get => plateIssues;
        private set { plateIssues = value; NotifyPropertyChanged(); }
    }

    public ObservableCollection<ZLayer> Layers { get; }

    /// <summary>
    /// The plate's area, from zero to its size.
    /// </summary>
    public BoundingRect BoundingRect { get; }

    public static UserPlate Open(string fileName)
    {
        bool managed = Path.GetDirectoryName(fileName) == Model.PlateLoader.CustomPlatesDirectory;
        return new UserPlate(Model.UserPlate.Open(fileName))
        {
            filePath = fileName,
            ManagedFileName = managed ? Path.GetFileNameWithoutExtension(fileName) : null,
        };
    }

    /// <summary>
    /// external is true for a file outside the control software's plates folder.
    /// </summary>
    public void SaveTo(string path, bool external)
    {
        model.SaveTo(path);
        ManagedFileName = external ? null : Path.GetFileNameWithoutExtension(path);
        FilePath = path;
    }

    public void AddLayer(string name)
    {
        var layer = new Model.ZLayer(name);
        model.Layers.Add(layer);
        Layers.Add(new ZLayer(layer, this));
        OnModified();
    }

    public void Accept(IPlateVisitor visitor)
    {
        visitor.Visit(this);
    }

    public bool ValidateModel(CancellationToken token)
    {
        return model.ValidateModel(token);
    }

    /// <summary>
    /// Starts a new validation, cancelling a running one. PlateIssues is replaced once it ends.
    /// </summary>
    public async void Validate()
    {
        var current = new StructureValidationVisitor(this);
        lock (validatorLock)
        {
            validator?.CancelValidation();
            validator = current;
            IsValidating = true;
        }
        IList<IErrorProvider> issues;
        try
        {
            issues = await current.ValidateAsync();
        }
        catch (Exception e)
        {
            issues = new List<IErrorProvider> { new StructuralIssue(Name, e.Message) };
        }
        current.Dispose();
        lock (validatorLock)
        {
            // A newer run has taken over; its result counts.
            if (validator != current) return;
            validator = null;
            PlateIssues = issues;
            IsValidating = false;
        }
    }

    internal void RemoveLayer(ZLayer layer)
    {
        model.Layers.Remove(layer.Model);
        Layers.Remove(layer);
        OnModified();
    }

    internal void OnModified()
    {
        HasChanges = true;
        Validate();
    }

    private void NotifyPropertyChanged([CallerMemberName] string name = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
