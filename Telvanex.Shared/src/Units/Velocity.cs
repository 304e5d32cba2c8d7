/*
 * Speed stored as the distance covered in one second, parsed from and printed as a length followed
 * by "/s".
 */
namespace Telvanex.Shared.Units;

public struct Velocity : IComparable<Velocity>
{
    public readonly Time Time;
    public readonly Length Distance;

    /// <summary>
    /// Time is always fixed at one second, so only Distance varies.
    /// </summary>
    private Velocity(Length distance)
    {
        this.Time = Time.FromSeconds(1);
        this.Distance = distance;
    }

    public static Velocity FromDistance(Length distance)
    {
        return new Velocity(distance);
    }

    public Length ToDistancePerSecond() => Distance;

    #region Comparison

    /// <summary>
    /// Ordering compares distances only, valid because Time never differs.
    /// </summary>
    public int CompareTo(Velocity other) => Distance.CompareTo(other.Distance);

    #endregion

    #region Convert to String

    public override string ToString() => ToUnitString();

    public string ToUnitString() => $"{Distance}/s";

    /// <summary>
    /// Parses a string for a velocity span, requires a format string of "9.9mm/s", "9.9um/s", "9.9µm/s" or "9.9nm/s"
    /// </summary>
    /// <param name="unitString">String to parse</param>
    /// <exception cref="FormatException"></exception>
    public static Velocity FromUnitString(string unitString)
    {
        if (TryParse(unitString, out var velocity))
            return velocity;
        else
            throw new FormatException("Invalid velocity format");
    }

    /// <summary>
    /// v stays default whenever false is returned.
    /// </summary>
    public static bool TryParse(string unitString, out Velocity v)
    {
        v = default(Velocity);
        // Strips the "/s" suffix and parses the rest with Length.TryParse, e.g. "5mm/s" becomes
        // "5mm"; an empty remainder or a negative length is rejected.
        if (!unitString.EndsWith("/s"))
            return false;
        var l = unitString[..^2];
        if (string.IsNullOrEmpty(l))
            return false;
        if (!Length.TryParse(l, out var length))
            return false;
        if (length.ToMeter() < 0)
            return false;
        v = Velocity.FromDistance(length);
        return true;
    }
    #endregion
}
