/*
 * Wraps a Length as a quantified value, optionally bounded by a range and given a synch strategy.
 * Text is written with Length.ToUnitString and read back with Length.FromUnitString or, without
 * throwing, with Length.TryParse.
 */
using System;
using System.Xml;


namespace Telvanex.Shared.Units
{
    public class QuantifiedValueLength : QuantifiedValueT<Length>
    {
        public QuantifiedValueLength(string title, Length l, SynchStrategies strategy = SynchStrategies.None) : base(title, l, strategy)
        {
        }

        public QuantifiedValueLength(string title, Length l, Range<Length> r, SynchStrategies strategy = SynchStrategies.None)
            : base(title, l, r, strategy)
        {
        }

        /// <summary>
        /// Builds an instance with no range and SynchStrategies.None from the XML element's title
        /// and value text.
        /// </summary>
        public static QuantifiedValueLength Deserialize(XmlReader reader)
        {
            var tuple = GetTitleValueAttributes<QuantifiedValueLength>(reader);
            return new QuantifiedValueLength(tuple.Item1, Length.FromUnitString(tuple.Item2));
        }

        protected override Length FromUnitString(string unitString)
        {
            return Length.FromUnitString(unitString);
        }

        protected override string ToUnitString(Length t)
        {
            return t.ToUnitString();
        }

        protected override bool ParseUnitString(string unitString, out Length l)
        {
            return Length.TryParse(unitString, out l);
        }
    }
}
