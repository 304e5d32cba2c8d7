/*
 * Holds an electric potential as a volt double. The factories scale into volts, and text is
 * written with Units but read with ReadUnits, so both µV and the ASCII uV parse while only µV is
 * written.
 */
namespace Telvanex.Shared.Units;

/// <summary>
/// An electric potential, stored in volts and written in V, mV or µV.
/// </summary>
[Serializable]
public readonly struct Potential : IComparable<Potential>
{
    private static readonly (string, double)[] Units = { ("V", 1), ("mV", 1e-3), ("µV", 1e-6) };
    private static readonly (string, double)[] ReadUnits = [.. Units, ("uV", 1e-6)];

    private readonly double volt;

    private Potential(double volt)
    {
        this.volt = volt;
    }

    public static Potential FromVolt(double volt) => new(volt);
    /// <summary>
    /// FromMilliVolt(250) stores 0.25 V.
    /// </summary>
    public static Potential FromMilliVolt(double milliVolt) => new(milliVolt * 1e-3);

    public double ToVolt() => volt;

    public static Potential FromUnitString(string unitString) => UnitText.Parse(unitString, ReadUnits, FromVolt, "potential");
    public static bool TryParse(string unitString, out Potential p)
    {
        var ok = UnitText.TryParse(unitString, ReadUnits, out var v);
        // p is built even when parsing fails, so use it only on a true result.
        p = new Potential(v);
        return ok;
    }

    public string ToUnitString() => UnitText.Format(volt, Units);
    public override string ToString() => ToUnitString();

    public int CompareTo(Potential other) => volt.CompareTo(other.volt);
}
