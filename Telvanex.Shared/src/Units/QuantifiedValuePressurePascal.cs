
/*
 * Pressure quantified value whose text is always written in pascals; reading, ranges and the None
 * synch strategy come unchanged from its base.
 */
namespace Telvanex.Shared.Units
{
    public class QuantifiedValuePressurePascal : QuantifiedValuePressure
    {
        public QuantifiedValuePressurePascal(string title, Pressure p) : base(title, p) { }
        public QuantifiedValuePressurePascal(string title, Pressure p, Range<Pressure> r) : base(title, p, r) { }

        protected override string ToUnitString(Pressure t)
        {
            return t.ToUnitString(Pressure.PressureUnits.Pascal);
        }
    }
}
