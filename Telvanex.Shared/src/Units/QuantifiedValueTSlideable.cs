namespace Telvanex.Shared.Units;

/// <summary>
/// A quantified value that a slider can set: the converters map between the value and the slider
/// number, which moves in steps of StepSize.
/// </summary>
public abstract class QuantifiedValueTSlideable<T> : QuantifiedValueT<T> where T : struct, IComparable<T>
{
    protected QuantifiedValueTSlideable(string title, T value, Range<T> range, Func<double, T> fromSlider, Func<T, double> toSlider, double stepSize, SynchStrategies strategy = SynchStrategies.None)
        : base(title, value, range, strategy)
    {
        FromSlider = fromSlider;
        ToSlider = toSlider;
        StepSize = stepSize;
    }

    public Func<double, T> FromSlider { get; }
    public Func<T, double> ToSlider { get; }
    public double StepSize { get; }
}
