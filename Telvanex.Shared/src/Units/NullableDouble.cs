namespace Telvanex.Shared.Units;

/// <summary>
/// A double that may be unset, usable where a struct with IComparable is required. Null sorts
/// before every number.
/// </summary>
public readonly struct NullableDouble : IComparable<NullableDouble>
{
    public static readonly NullableDouble Null = default;

    public NullableDouble(double data)
    {
        Data = data;
    }

    public double? Data { get; }

    public int CompareTo(NullableDouble other) => Nullable.Compare(Data, other.Data);

    public override string ToString() => Data.ToString() ?? string.Empty;
}

public class NullableDoubleRange : Range<NullableDouble>
{
    public NullableDoubleRange(double min, double max)
        : base(new NullableDouble(min), new NullableDouble(max))
    {
    }
}
