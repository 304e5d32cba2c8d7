namespace Telvanex.Shared.Units;

/// <summary>
/// Stored in square metres; shown in mm² or µm².
/// </summary>
public readonly struct Area
{
    private static readonly (string, double)[] Units = { ("mm²", 1e-6), ("µm²", 1e-12) };

    private readonly double squareMeter;

    private Area(double squareMeter)
    {
        this.squareMeter = squareMeter;
    }

    /// <summary>
    /// Takes square micrometres.
    /// </summary>
    public static Area FromMicrometer(double squareMicrometer) => new(squareMicrometer * 1e-12);

    public override string ToString() => UnitText.Format(squareMeter, Units);
}
