using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Xml;

namespace Telvanex.Shared.Units;

/// <summary>
/// A bindable setting: a title and its value as text. Errors of the last entry are reported through
/// IDataErrorInfo. ToString gives the value text, which is what a plain binding shows.
/// </summary>
public abstract class QuantifiedValue : INotifyPropertyChanged, IDataErrorInfo
{
    private const string TitleAttribute = "Title";
    private const string ValueAttribute = "Value";

    private bool isBusy;

    public event PropertyChangedEventHandler? PropertyChanged;

    public abstract string this[string columnName] { get; }
    public abstract string Error { get; }
    public abstract string Title { get; protected set; }
    public abstract string Value { get; set; }
    public abstract bool IsControlAvailable { get; set; }

    /// <summary>
    /// True while a change waits for the device to confirm it.
    /// </summary>
    public virtual bool IsBusy
    {
        get => isBusy;
        set
        {
            isBusy = value;
            NotifyPropertyChanged();
        }
    }

    protected void NotifyPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// An empty property name tells bindings that every property may have changed.
    /// </summary>
    protected void NotifyPropertiesChanged()
    {
        NotifyPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Writes an element named after the class with the Title and Value attributes; the Deserialize
    /// methods of the subclasses read it back.
    /// </summary>
    public void Serialize(XmlWriter writer)
    {
        writer.WriteStartElement(GetType().Name);
        writer.WriteAttributeString(TitleAttribute, Title);
        writer.WriteAttributeString(ValueAttribute, Value);
        writer.WriteEndElement();
    }

    /// <summary>
    /// Reads Title (Item1) and value text (Item2) from the element at the reader and moves the
    /// reader past it.
    /// </summary>
    /// <exception cref="SerializationException">An attribute is missing.</exception>
    protected static Tuple<string, string> GetTitleValueAttributes<TQ>(XmlReader reader) where TQ : QuantifiedValue
    {
        reader.MoveToContent();
        var title = reader.GetAttribute(TitleAttribute);
        var value = reader.GetAttribute(ValueAttribute);
        if (title == null || value == null)
        {
            throw new SerializationException($"Element '{reader.Name}' lacks the {TitleAttribute} or {ValueAttribute} attribute of a {typeof(TQ).Name}");
        }
        reader.Skip();
        return Tuple.Create(title, value);
    }

    public override string ToString() => Value;
}
