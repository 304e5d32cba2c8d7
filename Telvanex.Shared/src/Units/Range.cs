namespace Telvanex.Shared.Units;

/// <summary>
/// Inclusive range from Min to Max. It stays generic, because a plain Range clashes with
/// System.Range.
/// </summary>
public class Range<T> : IRange<T> where T : struct, IComparable<T>
{
    public Range(T min, T max, T? increment = null, T? incrementMouseWheel = null)
    {
        Min = min;
        Max = max;
        Increment = increment;
        IncrementMouseWheel = incrementMouseWheel;
    }

    public T Min { get; }
    public T Max { get; }
    public T? Increment { get; }
    public T? IncrementMouseWheel { get; }

    public bool IsWithinRange(T value) => value.CompareTo(Min) >= 0 && value.CompareTo(Max) <= 0;

    /// <exception cref="ArgumentOutOfRangeException">The value lies outside Min..Max.</exception>
    public void EnsureIsWithinRange(T value)
    {
        if (!IsWithinRange(value))
        {
            throw new ArgumentOutOfRangeException(nameof(value), value, $"Value must be between {Min} and {Max}");
        }
    }

    public T Coerce(T value)
    {
        if (value.CompareTo(Min) < 0)
        {
            return Min;
        }
        return value.CompareTo(Max) > 0 ? Max : value;
    }

    public override string ToString() => $"{Min} .. {Max}";
}
