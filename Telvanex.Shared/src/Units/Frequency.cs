/*
 * Holds a frequency as a hertz double. The factories scale into hertz, and both parsing and
 * formatting go through UnitText with one table, so text written by ToUnitString reads back with
 * FromUnitString or TryParse.
 */
namespace Telvanex.Shared.Units;

/// <summary>
/// Stored in hertz and written in MHz, kHz or Hz.
/// </summary>
[Serializable]
public readonly struct Frequency : IComparable<Frequency>
{
    private static readonly (string, double)[] Units = { ("MHz", 1e6), ("kHz", 1e3), ("Hz", 1) };

    private readonly double hertz;

    private Frequency(double hertz)
    {
        this.hertz = hertz;
    }

    public static Frequency FromHertz(double hertz) => new(hertz);
    /// <summary>
    /// FromKHertz(2.5) stores 2500 Hz.
    /// </summary>
    public static Frequency FromKHertz(double kiloHertz) => new(kiloHertz * 1e3);

    public double ToHertz() => hertz;

    public static Frequency FromUnitString(string unitString) => UnitText.Parse(unitString, Units, FromHertz, "frequency");
    public static bool TryParse(string unitString, out Frequency f)
    {
        var ok = UnitText.TryParse(unitString, Units, out var hz);
        // f is built even when parsing fails, so use it only when true is returned.
        f = new Frequency(hz);
        return ok;
    }

    public string ToUnitString() => UnitText.Format(hertz, Units);
    public override string ToString() => ToUnitString();

    public int CompareTo(Frequency other) => hertz.CompareTo(other.hertz);
}
