/*
 * Holds a length as a metre double with value semantics. The arithmetic and comparison operators
 * act directly on the metres, while text passes through UnitText with a write table and a wider
 * read table. LengthRangeExtensions adds the span of a Range of lengths.
 */
namespace Telvanex.Shared.Units;

/// <summary>
/// Stored in metres. The unit string uses m, mm, µm or nm ("um" is read as µm), so Velocity can
/// append "/s" to it.
/// </summary>
[Serializable]
public readonly struct Length : IComparable<Length>, IEquatable<Length>
{
    private static readonly (string, double)[] Units = { ("m", 1), ("mm", 1e-3), ("µm", 1e-6), ("nm", 1e-9) };
    /// <summary>
    /// Reading also accepts the ASCII spelling um, but formatting uses Units, so um is never
    /// written.
    /// </summary>
    private static readonly (string, double)[] ReadUnits = [.. Units, ("um", 1e-6)];

    public static readonly Length Zero = new(0);
    /// <summary>
    /// double.MinValue is the most negative double, not the smallest positive one.
    /// </summary>
    public static readonly Length MIN_VALUE = new(double.MinValue);
    public static readonly Length MAX_VALUE = new(double.MaxValue);

    private readonly double meter;

    private Length(double meter)
    {
        this.meter = meter;
    }

    public static Length FromMeter(double meter) => new(meter);
    /// <summary>
    /// FromMillimeter(2) stores 0.002 m, and ToMillimeter multiplies back by 1e3.
    /// </summary>
    public static Length FromMillimeter(double millimeter) => new(millimeter * 1e-3);
    public static Length FromMicrometer(double micrometer) => new(micrometer * 1e-6);

    public double ToMeter() => meter;
    public double ToMillimeter() => meter * 1e3;
    public double ToMicrometer() => meter * 1e6;

    public static Length FromUnitString(string unitString) => UnitText.Parse(unitString, ReadUnits, FromMeter, "length");
    public static bool TryParse(string unitString, out Length l)
    {
        var ok = UnitText.TryParse(unitString, ReadUnits, out var m);
        l = new Length(m);
        return ok;
    }

    public string ToUnitString() => UnitText.Format(meter, Units);
    public override string ToString() => ToUnitString();

    public int CompareTo(Length other) => meter.CompareTo(other.meter);
    /// <summary>
    /// Equals uses double.Equals, which treats NaN as equal to NaN, while == below follows IEEE
    /// rules, where NaN never equals itself.
    /// </summary>
    public bool Equals(Length other) => meter.Equals(other.meter);
    public override bool Equals(object? obj) => obj is Length l && Equals(l);
    public override int GetHashCode() => meter.GetHashCode();

    public static Length operator +(Length a, Length b) => new(a.meter + b.meter);
    public static Length operator -(Length a, Length b) => new(a.meter - b.meter);
    public static Length operator -(Length a) => new(-a.meter);
    public static Length operator *(Length a, double d) => new(a.meter * d);
    public static Length operator *(double d, Length a) => new(a.meter * d);
    public static Length operator /(Length a, double d) => new(a.meter / d);
    /// <summary>
    /// Dividing two lengths gives a plain ratio: 6 mm / 2 mm is 3.
    /// </summary>
    public static double operator /(Length a, Length b) => a.meter / b.meter;
    public static bool operator <(Length a, Length b) => a.meter < b.meter;
    public static bool operator >(Length a, Length b) => a.meter > b.meter;
    public static bool operator <=(Length a, Length b) => a.meter <= b.meter;
    public static bool operator >=(Length a, Length b) => a.meter >= b.meter;
    public static bool operator ==(Length a, Length b) => a.meter == b.meter;
    public static bool operator !=(Length a, Length b) => a.meter != b.meter;
}

/// <summary>
/// ToSpan subtracts Min from Max: Min 2 mm and Max 5 mm give 3 mm, and a range whose Max lies below
/// Min gives a negative length.
/// </summary>
public static class LengthRangeExtensions
{
    /// <summary>
    /// The distance from Min to Max.
    /// </summary>
    public static Length ToSpan(this Range<Length> range) => range.Max - range.Min;
}
