namespace Telvanex.Shared.Units;

/// <summary>
/// Written in degrees; degrees and radians are read.
/// </summary>
public class QuantifiedValueAngle : QuantifiedValueT<Angle>
{
    public QuantifiedValueAngle(string title, Angle value, SynchStrategies strategy = SynchStrategies.None)
        : base(title, value, strategy)
    {
    }

    protected override Angle FromUnitString(string unitString) => Angle.FromUnitString(unitString);

    protected override string ToUnitString(Angle t) => t.ToUnitString();
}
