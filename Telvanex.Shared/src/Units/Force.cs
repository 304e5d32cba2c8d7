namespace Telvanex.Shared.Units;

/// <summary>
/// Stored in newton; shown with a prefix from N down to pN.
/// </summary>
public readonly struct Force
{
    private static readonly (string, double)[] Units = { ("N", 1), ("mN", 1e-3), ("µN", 1e-6), ("nN", 1e-9), ("pN", 1e-12) };

    private readonly double newton;

    private Force(double newton)
    {
        this.newton = newton;
    }

    public static Force FromNewton(double newton) => new(newton);

    public override string ToString() => UnitText.Format(newton, Units);
}
