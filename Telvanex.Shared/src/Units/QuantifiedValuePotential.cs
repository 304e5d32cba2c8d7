/*
 * Wraps a Potential as a quantified value with an optional range and no choice of synch strategy.
 * Text goes out through Potential.ToUnitString and comes in through Potential.FromUnitString or
 * Potential.TryParse.
 */
using System;
using System.Windows;
using System.Xml;

namespace Telvanex.Shared.Units
{
    public class QuantifiedValuePotential : QuantifiedValueT<Potential>
    {
        public QuantifiedValuePotential(string title, Potential p)
            : base(title, p)
        {
        }

        public QuantifiedValuePotential(string title, Potential p, Range<Potential> r)
            : base(title, p, r)
        {
        }

        /// <summary>
        /// Builds an unbounded instance from the XML element's title and value text; text that
        /// cannot be read fails inside Potential.FromUnitString.
        /// </summary>
        public static QuantifiedValuePotential Deserialize(XmlReader reader)
        {
            var tuple = GetTitleValueAttributes<QuantifiedValuePotential>(reader);
            return new QuantifiedValuePotential(tuple.Item1, Potential.FromUnitString(tuple.Item2));
        }

        protected override Potential FromUnitString(string unitString)
        {
            return Potential.FromUnitString(unitString);
        }

        protected override string ToUnitString(Potential t)
        {
            return t.ToUnitString();
        }

        protected override bool ParseUnitString(string unitString, out Potential p)
        {
            return Potential.TryParse(unitString, out p);
        }
    }
}
