/*
 * A read-only title with a changeable text value, shown as a QuantifiedValue. Setting Value or
 * IsControlAvailable calls NotifyPropertiesChanged, while the constructor writes the field
 * directly and raises nothing.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Telvanex.Shared.Units;

namespace Telvanex.Shared;

public class ShowMoreObject : QuantifiedValue, INotifyPropertyChanged
{
    public ShowMoreObject(string title, string value)
    {
        Title = title;
        vrednost = value;
    }

    private string vrednost = "";

    /// <summary>
    /// Every column name returns null, so this object never reports a validation error per column.
    /// </summary>
    public override string this[string columnName] => null;
    public override string Value
    {
        get => vrednost;
        set
        {
            vrednost = value;
            NotifyPropertiesChanged();
        }
    }

    public override string Title { get; protected set; }

    private bool isControlAvailable = true;
    public override bool IsControlAvailable
    {
        get => isControlAvailable;
        set
        {
            isControlAvailable = value;
            NotifyPropertiesChanged();
        }
    }

    private string error = "Error occured";
    /// <summary>
    /// Returns the same fixed text on every call; nothing in this class changes it.
    /// </summary>
    public override string Error => error;
}
