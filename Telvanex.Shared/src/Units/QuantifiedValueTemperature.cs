namespace Telvanex.Shared.Units;

/// <summary>
/// Written in Celsius; "C" and "K" are read.
/// </summary>
public class QuantifiedValueTemperature : QuantifiedValueT<Temperature>
{
    public QuantifiedValueTemperature(string title, Temperature value, SynchStrategies strategy = SynchStrategies.None)
        : base(title, value, strategy)
    {
    }

    protected override Temperature FromUnitString(string unitString) => Temperature.FromUnitString(unitString);

    protected override string ToUnitString(Temperature t) => t.ToUnitString();
}
