namespace Telvanex.Shared.Units;

/// <summary>
/// Non-generic base of the selections, for code that handles any selection.
/// </summary>
public abstract class QuantifiedSelection : QuantifiedValue
{
}

/// <summary>
/// A choice among AllowedValues. The text of a value is its ToString; text or a value that is not
/// allowed is refused through Error.
/// </summary>
public class QuantifiedSelectionT<T> : QuantifiedValueBase<T> where T : IEquatable<T>, IComparable<T>
{
    /// <summary>
    /// Starts at the first allowed value.
    /// </summary>
    public QuantifiedSelectionT(string title, IEnumerable<T> allowedValues, SynchStrategies strategy = SynchStrategies.None, bool isControlAvailable = true)
        : this(title, allowedValues.FirstOrDefault(), allowedValues, strategy, isControlAvailable)
    {
    }

    public QuantifiedSelectionT(string title, T item, IEnumerable<T> allowedValues, SynchStrategies strategy = SynchStrategies.None, bool isControlAvailable = true)
        : base(title, item, strategy)
    {
        AllowedValues = allowedValues.ToList();
        IsControlAvailable = isControlAvailable;
    }

    public IEnumerable<T> AllowedValues { get; }

    protected override string ToUnitString(T t) => t?.ToString() ?? string.Empty;

    protected override bool ParseUnitString(string unitString, out T t)
    {
        foreach (var a in AllowedValues)
        {
            if (ToUnitString(a) == unitString)
            {
                t = a;
                return true;
            }
        }
        t = default;
        return false;
    }

    protected override string? Check(T t) => AllowedValues.Contains(t) ? null : $"{ToUnitString(t)} is not a choice for {Title}";
}

/// <summary>
/// A selection from a fixed array of values.
/// </summary>
public class QuantifiedSelectionR<T> : QuantifiedSelection<T> where T : IEquatable<T>, IComparable<T>
{
    public QuantifiedSelectionR(string title, T item, T[] allowedValues, SynchStrategies strategy = SynchStrategies.None)
        : base(title, item, allowedValues, strategy)
    {
    }
}

/// <summary>
/// A yes/no selection.
/// </summary>
public class QuantifiedValueBool : QuantifiedSelection<bool>
{
    public QuantifiedValueBool(string title, bool value, SynchStrategies strategy = SynchStrategies.None)
        : base(title, value, new[] { true, false }, strategy)
    {
    }
}

/// <summary>
/// A selection among the names of the enum E; SelectedValue is the name.
/// </summary>
public class QuantifiedEnumNames<E> : QuantifiedSelection<string> where E : struct
{
    public QuantifiedEnumNames(string title, E value, SynchStrategies strategy = SynchStrategies.None)
        : base(title, value.ToString(), Enum.GetNames(typeof(E)), strategy)
    {
    }

    public E GetValue() => (E)Enum.Parse(typeof(E), SelectedValue);

    /// <summary>
    /// Selects the name of value, as a choice made in the program.
    /// </summary>
    public void SetValue(E value) => SelectedValue = value.ToString();

    public void SynchFromExtern(E value) => SynchFromExtern(value.ToString());
}
