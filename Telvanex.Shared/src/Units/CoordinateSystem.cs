namespace Telvanex.Shared.Units;

/// <summary>
/// A 2D frame in a tree of frames. Each child is translated against its parent; positions convert
/// between any two frames of the same tree through the root.
/// </summary>
public class CoordinateSystem
{
    private CoordinateSystem(string name, CoordinateSystem? parent, Vector2D offset)
    {
        Name = name;
        Root = parent?.Root ?? this;
        OffsetToRoot = parent == null ? Vector2D.Zero : parent.OffsetToRoot + offset;
    }

    public string Name { get; }

    public CoordinateSystem Root { get; }

    /// <summary>
    /// The point (0, 0) of this frame.
    /// </summary>
    public Pos2D Origin => new(Length.Zero, Length.Zero, this);

    /// <summary>
    /// This frame's origin in root coordinates.
    /// </summary>
    internal Vector2D OffsetToRoot { get; }

    public static CoordinateSystem CreateRoot(string name) => new(name, null, Vector2D.Zero);

    /// <summary>
    /// A new frame whose origin lies at <paramref name="offset"/> in this frame.
    /// </summary>
    public CoordinateSystem AddTranslatedChild(Vector2D offset, string? name = null) => new(name ?? Name + "+" + offset, this, offset);

    public Pos2D GetLocalPos(Pos2D p) => p.To(this);

    public override string ToString() => Name;
}
