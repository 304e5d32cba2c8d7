/*
 * Pressure quantified value bound to a slider whose position is measured in millibar. The two
 * delegates convert between slider numbers and Pressure, so 1500 on the slider is
 * Pressure.FromMillibar(1500).
 */
using System;
using System.Windows;

namespace Telvanex.Shared.Units
{
    public class QuantifiedValuePressureSlidable : QuantifiedValueTSlideable<Pressure>
    {
        public QuantifiedValuePressureSlidable(string title, Pressure value, Range<Pressure> range, double stepSize, SynchStrategies strategy = SynchStrategies.None)
            : base(
                title, value, range,
                // slider value is always in Millibar; we translate at the edges
                Pressure.FromMillibar,
                p => p.ToMillibar(),
                stepSize, strategy)
        {
        }

        protected override Pressure FromUnitString(string unitString) => Pressure.FromUnitString(unitString);
        protected override string ToUnitString(Pressure t) => t.ToString();
    }
}
