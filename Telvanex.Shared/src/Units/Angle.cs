/*
 * Wraps a double radian value as an immutable, serializable angle that converts to and from
 * degrees and compares by its radian value; conversion to and from text goes through UnitText with
 * the unit tables below.
 */
namespace Telvanex.Shared.Units;

/// <summary>
/// Stored in radians. Written in degrees ("°") unless radians are asked for; "°", "deg" and "rad"
/// are read back.
/// </summary>
[Serializable]
public readonly struct Angle : IComparable<Angle>
{
    public enum AngleUnits
    {
        Degree,
        Radian
    }

    private static readonly (string, double)[] Units = { ("°", Math.PI / 180), ("rad", 1) };
    /// <summary>
    /// "deg" is an extra spelling accepted only when reading; output uses Units alone, so "deg" is
    /// never written.
    /// </summary>
    private static readonly (string, double)[] ReadUnits = [.. Units, ("deg", Math.PI / 180)];

    private readonly double radians;

    private Angle(double radians)
    {
        this.radians = radians;
    }

    public static Angle FromRadians(double radians) => new(radians);
    /// <summary>
    /// For example, FromDegrees(180) stores π radians, and ToDegrees turns that back into 180.
    /// </summary>
    public static Angle FromDegrees(double degrees) => new(degrees * Math.PI / 180);

    public double ToRadians() => radians;
    public double ToDegrees() => radians * 180 / Math.PI;

    public static Angle FromUnitString(string unitString) => UnitText.Parse(unitString, ReadUnits, FromRadians, "angle");
    public static bool TryParse(string unitString, out Angle a)
    {
        var ok = UnitText.TryParse(unitString, ReadUnits, out var rad);
        a = new Angle(rad);
        return ok;
    }

    public string ToUnitString() => ToUnitString(AngleUnits.Degree);
    /// <summary>
    /// The enum value indexes Units, so Degree (0) picks "°" and Radian (1) picks "rad"; the enum
    /// order must stay in step with the table.
    /// </summary>
    public string ToUnitString(AngleUnits unit) => UnitText.Format(radians, Units[(int)unit]);
    public override string ToString() => ToUnitString();

    public int CompareTo(Angle other) => radians.CompareTo(other.radians);
}
