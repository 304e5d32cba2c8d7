namespace Telvanex.Shared.Units;

/// <summary>
/// A value that is only shown: any object, displayed through its ToString. Typed text is not
/// taken.
/// </summary>
public class QuantifiedDisplayValue : QuantifiedValue
{
    private object? quantifiedValue;

    public QuantifiedDisplayValue(string title, object? value)
    {
        Title = title;
        quantifiedValue = value;
    }

    public object? QuantifiedValue
    {
        get => quantifiedValue;
        set
        {
            quantifiedValue = value;
            NotifyPropertyChanged();
            NotifyPropertyChanged(nameof(Value));
        }
    }

    public override string Value
    {
        get => quantifiedValue?.ToString() ?? string.Empty;
        set { }
    }

    public override string Title { get; protected set; }
    public override string Error => null;
    public override string this[string columnName] => null;
    public override bool IsControlAvailable { get; set; }
}

/// <summary>
/// A value that holds other content and is not edited as a number.
/// </summary>
public abstract class QuantifiedValueContainer : QuantifiedValue
{
}
