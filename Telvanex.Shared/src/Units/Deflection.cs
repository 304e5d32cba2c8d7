using System.Globalization;

namespace Telvanex.Shared.Units;

/// <summary>
/// A deflection signal in volts. A relative deflection (an offset to the latest reading) is written
/// with a unit (V, mV, µV); an absolute one ("noUnit", a raw signal value) is written as a bare
/// number. FromUnitString tells them apart the same way.
/// </summary>
[Serializable]
public readonly struct Deflection : IComparable<Deflection>
{
    private static readonly (string, double)[] Units = { ("V", 1), ("mV", 1e-3), ("µV", 1e-6) };
    private static readonly (string, double)[] ReadUnits = [.. Units, ("uV", 1e-6)];

    private readonly double volts;

    public Deflection(double volts, bool noUnit = false)
    {
        this.volts = volts;
        IsAbsolute = noUnit;
    }

    public bool IsAbsolute { get; }

    public double ToVolts() => volts;

    public static Deflection FromUnitString(string unitString)
    {
        if (!TryParse(unitString, out var d))
        {
            throw new FormatException($"Invalid deflection format: '{unitString}'");
        }
        return d;
    }

    public static bool TryParse(string unitString, out Deflection d)
    {
        d = default;
        if (UnitText.TryParse(unitString, ReadUnits, out var v))
        {
            d = new Deflection(v);
            return true;
        }
        if (double.TryParse(unitString, NumberStyles.Float, CultureInfo.CurrentCulture, out v))
        {
            d = new Deflection(v, true);
            return true;
        }
        return false;
    }

    public string ToUnitString() => IsAbsolute ? volts.ToString(CultureInfo.CurrentCulture) : UnitText.Format(volts, Units);
    public override string ToString() => ToUnitString();

    public int CompareTo(Deflection other) => volts.CompareTo(other.volts);
}
