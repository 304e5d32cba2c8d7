/*
 * Wraps a Frequency as a quantified value with an optional range and synch strategy. All text
 * conversion goes to Frequency's own unit-string methods, and Deserialize builds an unbounded
 * instance from the title and value attributes of an XML element.
 */
using System;
using System.Xml;

namespace Telvanex.Shared.Units
{
    public class QuantifiedValueFrequency : QuantifiedValueT<Frequency>
    {
        public QuantifiedValueFrequency(string title, Frequency f)
            : base(title, f)
        {

        }

        public QuantifiedValueFrequency(string title, Frequency f, Range<Frequency> r)
            : base(title, f, r)
        {

        }
        public QuantifiedValueFrequency(string title, Frequency f, Range<Frequency> r, SynchStrategies strategy)
        : base(title, f, r, strategy)
        {

        }

        /// <summary>
        /// There is no try-form here: value text that Frequency.FromUnitString rejects fails with
        /// whatever that method throws.
        /// </summary>
        public static QuantifiedValueFrequency Deserialize(XmlReader reader)
        {
            var tuple = GetTitleValueAttributes<QuantifiedValueFrequency>(reader);
            return new QuantifiedValueFrequency(tuple.Item1, Frequency.FromUnitString(tuple.Item2));
        }

        protected override Frequency FromUnitString(string unitString)
        {
            return Frequency.FromUnitString(unitString);
        }
        protected override string ToUnitString(Frequency f) { return f.ToUnitString(); }
        protected override bool ParseUnitString(string unitString, out Frequency f) { return Frequency.TryParse(unitString, out f); }
    }
}
