namespace Telvanex.Shared.Units;

/// <summary>
/// A displacement in the plane, not tied to a coordinate system.
/// </summary>
public readonly struct Vector2D
{
    public static readonly Vector2D Zero = new(Length.Zero, Length.Zero);

    public Vector2D(Length dx, Length dy)
    {
        X = dx;
        Y = dy;
    }

    public Length X { get; }
    public Length Y { get; }

    public Length Length => Length.FromMeter(Math.Sqrt(LengthSquared.ToMeter()));

    /// <summary>
    /// The squared magnitude in m², held in a Length so that it compares with Length.Zero.
    /// </summary>
    public Length LengthSquared => Length.FromMeter(X.ToMeter() * X.ToMeter() + Y.ToMeter() * Y.ToMeter());

    public static Vector2D operator +(Vector2D a, Vector2D b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2D operator -(Vector2D a, Vector2D b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2D operator -(Vector2D a) => new(-a.X, -a.Y);

    public override string ToString() => $"({X}, {Y})";
}

/// <summary>
/// A displacement in space.
/// </summary>
public readonly struct Vector3D
{
    public Vector3D(Length x, Length y, Length z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public Length X { get; }
    public Length Y { get; }
    public Length Z { get; }

    public override string ToString() => $"({X}, {Y}, {Z})";
}
