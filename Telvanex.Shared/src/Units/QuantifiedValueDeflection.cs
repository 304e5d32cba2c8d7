/*
 * Wraps a Deflection as a quantified value, converting to and from text entirely through
 * Deflection's own ToString, FromUnitString and TryParse.
 */
using System;
using System.Windows;

namespace Telvanex.Shared.Units
{
    public class QuantifiedValueDeflection : QuantifiedValueT<Deflection>
    {
        public QuantifiedValueDeflection(string title, Deflection deflection): base(title, deflection)
        {

        }

        public QuantifiedValueDeflection(string title, Deflection deflection, Range<Deflection> range)
            : base(title, deflection, range)
        {

        }

        /// <summary>
        /// Uses Deflection.ToString rather than a unit-string method, so the written text is
        /// whatever that method produces.
        /// </summary>
        protected override string ToUnitString(Deflection t)
        {
            return t.ToString();
        }

        protected override Deflection FromUnitString(string unitString)
        {
            return Deflection.FromUnitString(unitString);
        }

        protected override bool ParseUnitString(string unitString, out Deflection p)
        {
            return Deflection.TryParse(unitString, out p);
        }
    }
}
