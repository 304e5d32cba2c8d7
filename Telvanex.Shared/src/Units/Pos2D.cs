namespace Telvanex.Shared.Units;

/// <summary>
/// A point given in a coordinate system. To() expresses the same point in another system of the
/// same tree.
/// </summary>
public readonly struct Pos2D : IEquatable<Pos2D>
{
    public Pos2D(Length x, Length y, CoordinateSystem coordinateSystem)
    {
        X = x;
        Y = y;
        CoordinateSystem = coordinateSystem;
    }

    public Length X { get; }
    public Length Y { get; }
    public CoordinateSystem CoordinateSystem { get; }

    public static Pos2D FromVector(Vector2D v, CoordinateSystem coordinateSystem) => new(v.X, v.Y, coordinateSystem);

    /// <exception cref="InvalidOperationException">The systems are not of the same tree.</exception>
    public Pos2D To(CoordinateSystem target)
    {
        if (target == CoordinateSystem)
        {
            return this;
        }
        if (CoordinateSystem == null || target == null || CoordinateSystem.Root != target.Root)
        {
            throw new InvalidOperationException($"Cannot convert a position in '{CoordinateSystem}' to '{target}'");
        }
        return FromVector(ToVector2D() + CoordinateSystem.OffsetToRoot - target.OffsetToRoot, target);
    }

    public Vector2D ToVector2D() => new(X, Y);

    public Pos2D Translate(Length dx, Length dy) => new(X + dx, Y + dy, CoordinateSystem);
    public Pos2D TranslateX(Length dx) => Translate(dx, Length.Zero);

    public static Pos2D operator +(Pos2D p, Vector2D v) => p.Translate(v.X, v.Y);
    public static Pos2D operator -(Pos2D p, Vector2D v) => p.Translate(-v.X, -v.Y);

    /// <summary>
    /// The vector from b to a, in a's coordinate system.
    /// </summary>
    public static Vector2D operator -(Pos2D a, Pos2D b) => a.ToVector2D() - b.To(a.CoordinateSystem).ToVector2D();

    /// <summary>
    /// Equal when both name the same point in the same coordinate system.
    /// </summary>
    public bool Equals(Pos2D other) => X == other.X && Y == other.Y && CoordinateSystem == other.CoordinateSystem;
    public override bool Equals(object? obj) => obj is Pos2D p && Equals(p);
    public override int GetHashCode() => HashCode.Combine(X, Y, CoordinateSystem);

    public override string ToString() => ToString(null);

    /// <summary>
    /// "S" (short) gives only the coordinates; any other format adds the coordinate system.
    /// </summary>
    public string ToString(string? format) => format == "S" ? $"{X}, {Y}" : $"({X}, {Y}) in {CoordinateSystem}";
}

/// <summary>
/// A point in space; X and Y are given in a coordinate system.
/// </summary>
public readonly struct Pos3D
{
    public Pos3D(Length x, Length y, Length z, CoordinateSystem? coordinateSystem = null)
    {
        X = x;
        Y = y;
        Z = z;
        CoordinateSystem = coordinateSystem;
    }

    public Length X { get; }
    public Length Y { get; }
    public Length Z { get; }
    public CoordinateSystem? CoordinateSystem { get; }

    public Pos2D ToXY() => new(X, Y, CoordinateSystem);

    /// <summary>
    /// The same point with X and Y in another system of the same tree; Z is kept.
    /// </summary>
    public Pos3D To(CoordinateSystem target)
    {
        var xy = ToXY().To(target);
        return new Pos3D(xy.X, xy.Y, Z, target);
    }

    public Pos3D Translate(Vector3D v) => new(X + v.X, Y + v.Y, Z + v.Z, CoordinateSystem);

    public override string ToString() => $"({X}, {Y}, {Z})";
}

/// <summary>
/// The rectangle from Min to Max.
/// </summary>
public class PosRange2D
{
    public PosRange2D(Pos2D min, Pos2D max)
    {
        Min = min;
        Max = max;
    }

    public Pos2D Min { get; }
    public Pos2D Max { get; }
}
