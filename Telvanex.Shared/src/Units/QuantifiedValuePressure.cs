/*
 * Wraps a Pressure as a quantified value with an optional range and synch strategy, writing text
 * with Pressure.ToString and reading it with Pressure.FromUnitString or TryParse.
 */
using System;
using System.Xml;

namespace Telvanex.Shared.Units
{
    public class QuantifiedValuePressure : QuantifiedValueT<Pressure>
    {
        public QuantifiedValuePressure(string title, Pressure p, SynchStrategies s = SynchStrategies.None)
                : base(title, p, s)
        { }

        public QuantifiedValuePressure(string title, Pressure p, Range<Pressure> r, SynchStrategies s = SynchStrategies.None)
            : base(title, p, r, s)
        { }

        /// <summary>
        /// Rebuilds an unbounded instance with SynchStrategies.None from the element's title and
        /// value text.
        /// </summary>
        public static QuantifiedValuePressure Deserialize(XmlReader reader)
        {
            var tuple = GetTitleValueAttributes<QuantifiedValuePressure>(reader);
            return new QuantifiedValuePressure(
                tuple.Item1,
                Pressure.FromUnitString(tuple.Item2),
                SynchStrategies.None);
        }

        /// <summary>
        /// Overridable text form, so that derived classes can write a fixed unit while still
        /// reading through the same parsers.
        /// </summary>
        protected override string ToUnitString(Pressure t)
        {
            return t.ToString();
        }

        protected override Pressure FromUnitString(string unitString)
        {
            return Pressure.FromUnitString(unitString);
        }

        protected override bool ParseUnitString(string unitString, out Pressure t)
        {
            return Pressure.TryParse(unitString, out t);
        }
    }
}
