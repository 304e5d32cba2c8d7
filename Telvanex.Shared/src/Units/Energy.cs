namespace Telvanex.Shared.Units;

/// <summary>
/// Stored in joule; shown with a prefix from J down to aJ.
/// </summary>
public readonly struct Energy
{
    private static readonly (string, double)[] Units = { ("J", 1), ("mJ", 1e-3), ("µJ", 1e-6), ("nJ", 1e-9), ("pJ", 1e-12), ("fJ", 1e-15), ("aJ", 1e-18) };

    private readonly double joule;

    private Energy(double joule)
    {
        this.joule = joule;
    }

    public static Energy FromJoule(double joule) => new(joule);

    public override string ToString() => UnitText.Format(joule, Units);
}
