using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Telvanex.Shared.Units;

/// <summary>
/// A quantified value offered on a quick-adjust slider. The slider works on a double "base"
/// number between Minimum and Maximum.
/// </summary>
public abstract class QuickSetting : INotifyPropertyChanged
{
    private bool isEnabled;

    protected QuickSetting(bool isEnabled)
    {
        this.isEnabled = isEnabled;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public abstract string Title { get; }
    public abstract double Minimum { get; }
    public abstract double Maximum { get; }
    public abstract double Value { get; set; }

    public bool IsEnabled
    {
        get => isEnabled;
        set
        {
            isEnabled = value;
            NotifyPropertyChanged();
        }
    }

    protected void NotifyPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

public class QuickSettingT<T> : QuickSetting where T : struct, IComparable<T>
{
    private readonly Func<T, double> toBase;
    private readonly Func<double, T> fromBase;
    private QuantifiedValueT<T> value;
    private Range<T> range;

    /// <param name="canSynch">Whether the slider starts enabled.</param>
    public QuickSettingT(QuantifiedValueT<T> value, Func<T, double> toBase, Func<double, T> fromBase, Range<T> range, bool canSynch)
        : base(canSynch)
    {
        this.toBase = toBase;
        this.fromBase = fromBase;
        this.value = value;
        this.range = range;
        value.PropertyChanged += Value_PropertyChanged;
    }

    public override string Title => value.Title;
    public override double Minimum => toBase(range.Min);
    public override double Maximum => toBase(range.Max);

    /// <summary>
    /// Setting it sets the quantified value, coerced into the range.
    /// </summary>
    public override double Value
    {
        get => toBase(value.QuantifiedValue);
        set => this.value.QuantifiedValue = range.Coerce(fromBase(value));
    }

    /// <summary>
    /// Moves the slider to another quantified value and range.
    /// </summary>
    public void Rebind(QuantifiedValueT<T> newValue, Range<T> newRange)
    {
        value.PropertyChanged -= Value_PropertyChanged;
        value = newValue;
        range = newRange;
        value.PropertyChanged += Value_PropertyChanged;
        NotifyPropertyChanged(string.Empty);
    }

    private void Value_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(QuantifiedValueT<T>.QuantifiedValue))
        {
            NotifyPropertyChanged(nameof(Value));
        }
    }
}
