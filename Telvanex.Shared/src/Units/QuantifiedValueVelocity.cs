/*
 * Velocity quantified value that converts to and from text through Velocity.FromUnitString and
 * ToUnitString; title, value, optional range and synch strategy pass unchanged to
 * QuantifiedValueT.
 */
namespace Telvanex.Shared.Units;

/// <summary>
/// Written and read as a length per second, e.g. "5 µm/s".
/// </summary>
public class QuantifiedValueVelocity : QuantifiedValueT<Velocity>
{
    public QuantifiedValueVelocity(string title, Velocity value, SynchStrategies strategy = SynchStrategies.None)
        : base(title, value, strategy)
    {
    }

    public QuantifiedValueVelocity(string title, Velocity value, Range<Velocity> range, SynchStrategies strategy = SynchStrategies.None)
        : base(title, value, range, strategy)
    {
    }

    protected override Velocity FromUnitString(string unitString) => Velocity.FromUnitString(unitString);

    protected override string ToUnitString(Velocity t) => t.ToUnitString();
}
