/*
 * Holds a percentage as the percent number itself, so 50 means 50 % rather than 0.5. The
 * single-entry unit table lets UnitText write and read the value with its % sign.
 */
namespace Telvanex.Shared.Units;

/// <summary>
/// Stored in percent and written as "50 %".
/// </summary>
[Serializable]
public readonly struct Percentage : IComparable<Percentage>
{
    private static readonly (string, double)[] Units = { ("%", 1) };

    private Percentage(double percent)
    {
        Percent = percent;
    }

    public double Percent { get; }

    public static Percentage FromPercent(double percent) => new(percent);

    public static Percentage FromUnitString(string unitString) => UnitText.Parse(unitString, Units, FromPercent, "percentage");
    public static bool TryParse(string unitString, out Percentage p)
    {
        var ok = UnitText.TryParse(unitString, Units, out var v);
        // p is set even when parsing fails, so check the result first.
        p = new Percentage(v);
        return ok;
    }

    public string ToUnitString() => UnitText.Format(Percent, Units);
    public override string ToString() => ToUnitString();

    public int CompareTo(Percentage other) => Percent.CompareTo(other.Percent);
}
