/*
 * Adds unit parsing and an optional range check to QuantifiedValueBase. Subclasses supply
 * FromUnitString and ToUnitString, ParseUnitString turns parse exceptions into false, and Check
 * refuses values outside Range, so the base keeps the old value and sets Error.
 */
namespace Telvanex.Shared.Units;

/// <summary>
/// A quantified value of a unit or number type, optionally limited to a Range.
/// </summary>
public abstract class QuantifiedValueT<T> : QuantifiedValueBase<T> where T : struct, IComparable<T>
{
    protected QuantifiedValueT(string title, T value, SynchStrategies strategy = SynchStrategies.None)
        : base(title, value, strategy)
    {
    }

    protected QuantifiedValueT(string title, T value, Range<T> range, SynchStrategies strategy = SynchStrategies.None)
        : base(title, value, strategy)
    {
        Range = range;
    }

    /// <summary>
    /// Null when the constructor without a range was used, and then every value passes Check.
    /// </summary>
    public Range<T>? Range { get; }

    public bool HasRange => Range != null;

    protected abstract T FromUnitString(string unitString);

    /// <summary>
    /// Goes through FromUnitString; text it refuses gives false.
    /// </summary>
    protected override bool ParseUnitString(string unitString, out T t)
    {
        // Only format, overflow, argument and cast exceptions count as refused text, and any other
        // exception reaches the caller.
        try
        {
            t = FromUnitString(unitString);
            return true;
        }
        catch (Exception e) when (e is FormatException or OverflowException or ArgumentException or InvalidCastException)
        {
            t = default;
            return false;
        }
    }

    protected override string? Check(T t)
    {
        if (Range == null || Range.IsWithinRange(t))
        {
            return null;
        }
        return $"{ToUnitString(t)} is outside {ToUnitString(Range.Min)} .. {ToUnitString(Range.Max)}";
    }
}
