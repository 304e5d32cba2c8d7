/*
 * Holds a current as a double in amperes that is created from and read back in milliamperes,
 * parsed and written through UnitText, and ordered by its ampere value.
 */
namespace Telvanex.Shared.Units;

/// <summary>
/// An electric current, stored in ampere and written in A, mA or µA.
/// </summary>
[Serializable]
public readonly struct Current : IComparable<Current>
{
    private static readonly (string, double)[] Units = { ("A", 1), ("mA", 1e-3), ("µA", 1e-6) };
    /// <summary>
    /// "uA" is read as a plain-ASCII spelling of "µA" but is never written, because output uses
    /// Units only.
    /// </summary>
    private static readonly (string, double)[] ReadUnits = [.. Units, ("uA", 1e-6)];

    private readonly double ampere;

    private Current(double ampere)
    {
        this.ampere = ampere;
    }

    /// <summary>
    /// FromMilliAmp(250) stores 0.25 A, and ToMilliAmp returns 250 again.
    /// </summary>
    public static Current FromMilliAmp(double milliAmp) => new(milliAmp * 1e-3);

    public double ToMilliAmp() => ampere * 1e3;

    public static Current FromUnitString(string unitString) => UnitText.Parse(unitString, ReadUnits, a => new Current(a), "current");
    public static bool TryParse(string unitString, out Current c)
    {
        var ok = UnitText.TryParse(unitString, ReadUnits, out var a);
        c = new Current(a);
        return ok;
    }

    public string ToUnitString() => UnitText.Format(ampere, Units);
    public override string ToString() => ToUnitString();

    public int CompareTo(Current other) => ampere.CompareTo(other.ampere);
}
