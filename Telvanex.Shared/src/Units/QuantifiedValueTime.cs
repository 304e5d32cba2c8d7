namespace Telvanex.Shared.Units;

/// <summary>
/// Reads unit text ("20 ms") and the clock forms of TimeFormatter ("1:30 min").
/// </summary>
public class QuantifiedValueTime : QuantifiedValueT<Time>
{
    public QuantifiedValueTime(string title, Time value, SynchStrategies strategy = SynchStrategies.None)
        : base(title, value, strategy)
    {
    }

    public QuantifiedValueTime(string title, Time value, Range<Time> range, SynchStrategies strategy = SynchStrategies.None)
        : base(title, value, range, strategy)
    {
    }

    protected override Time FromUnitString(string unitString) => TimeFormatter.Parse(unitString);

    protected override string ToUnitString(Time t) => t.ToUnitString();
}
