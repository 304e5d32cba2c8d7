/*
 * Models a slider-adjustable Length by giving the base class micrometer conversions in both
 * directions, and uses Length's own unit-string format for parsing and display.
 */
using System;

namespace Telvanex.Shared.Units
{
    public class QuantifiedValueSlideableLength : QuantifiedValueTSlideable<Length>
    {
        public QuantifiedValueSlideableLength(string title, Length value, Range<Length> range, double stepSize, SynchStrategies strategy = SynchStrategies.None)
            : base(title, value, range, Length.FromMicrometer, l => l.ToMicrometer(), stepSize, strategy)
        {}

        /// <summary>
        /// Works together with ToUnitString below, so text produced by one method can be read back
        /// by the other.
        /// </summary>
        protected override Length FromUnitString(string unitString)
        {
            return Length.FromUnitString(unitString);
        }

        protected override string ToUnitString(Length t)
        {
            return t.ToUnitString();
        }
    }
}
