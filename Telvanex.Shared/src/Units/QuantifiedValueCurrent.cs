namespace Telvanex.Shared.Units;

/// <summary>
/// Written and read in A, mA or µA.
/// </summary>
public class QuantifiedValueCurrent : QuantifiedValueT<Current>
{
    public QuantifiedValueCurrent(string title, Current value, SynchStrategies strategy = SynchStrategies.None)
        : base(title, value, strategy)
    {
    }

    protected override Current FromUnitString(string unitString) => Current.FromUnitString(unitString);

    protected override string ToUnitString(Current t) => t.ToUnitString();
}
