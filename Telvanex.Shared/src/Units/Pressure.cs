/*
 * Holds a pressure as a pascal double: FromMillibar multiplies by 100 and ToMillibar divides by
 * 100, so 2.5 mbar round-trips through 250 Pa. Parsing accepts both entries of the table, while
 * formatting passes one chosen entry to UnitText.
 */
namespace Telvanex.Shared.Units;

/// <summary>
/// Stored in pascal. Written in millibar unless another unit is asked for; both "mbar" and "Pa"
/// are read back.
/// </summary>
[Serializable]
public readonly struct Pressure : IComparable<Pressure>
{
    public enum PressureUnits
    {
        Pascal,
        Millibar
    }

    /// <summary>
    /// ToUnitString picks entries by index, so mbar must stay first and Pa second.
    /// </summary>
    private static readonly (string, double)[] Units = { ("mbar", 100), ("Pa", 1) };

    private readonly double pascal;

    private Pressure(double pascal)
    {
        this.pascal = pascal;
    }

    public static Pressure FromPascal(double pascal) => new(pascal);
    public static Pressure FromMillibar(double millibar) => new(millibar * 100);

    public double ToPascal() => pascal;
    public double ToMillibar() => pascal / 100;

    public static Pressure FromUnitString(string unitString) => UnitText.Parse(unitString, Units, FromPascal, "pressure");
    public static bool TryParse(string unitString, out Pressure p)
    {
        var ok = UnitText.TryParse(unitString, Units, out var pa);
        p = new Pressure(pa);
        return ok;
    }

    public string ToUnitString() => ToUnitString(PressureUnits.Millibar);
    /// <summary>
    /// Pascal selects index 1, the pair (Pa, 1), and Millibar selects index 0, the pair (mbar,
    /// 100).
    /// </summary>
    public string ToUnitString(PressureUnits unit) => UnitText.Format(pascal, Units[unit == PressureUnits.Millibar ? 0 : 1]);
    public override string ToString() => ToUnitString();

    public int CompareTo(Pressure other) => pascal.CompareTo(other.pascal);
}
