/*
 * Wraps a Percentage as a slider-capable quantified value, converting text through Percentage's
 * own ToString, FromUnitString and TryParse.
 */
using System.Windows;
using System.Xml;

namespace Telvanex.Shared.Units
{
    public partial class QuantifiedValuePercentage : QuantifiedValueTSlideable<Percentage>
    {
        /// <summary>
        /// Chains to the class's four-argument constructor with a 0 to 100 percent range and
        /// SynchStrategies.None, so Deserialize results are bounded the same way.
        /// </summary>
        public QuantifiedValuePercentage(string title, Percentage p) : this(title, p, new Range<Percentage>(Percentage.FromPercent(0), Percentage.FromPercent(100)), SynchStrategies.None)
        {
        }

        public static QuantifiedValuePercentage Deserialize(XmlReader reader)
        {
            var tuple = GetTitleValueAttributes<QuantifiedValuePercentage>(reader);
            return new QuantifiedValuePercentage(tuple.Item1, Percentage.FromUnitString(tuple.Item2));
        }

        protected override string ToUnitString(Percentage t)
        {
            return t.ToString();
        }

        protected override Percentage FromUnitString(string unitString)
        {
            return Percentage.FromUnitString(unitString);
        }

        protected override bool ParseUnitString(string unitString, out Percentage p)
        {
            return Percentage.TryParse(unitString, out p);
        }
    }
}
