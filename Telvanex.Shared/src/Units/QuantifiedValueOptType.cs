/*
 * Wraps a NullableDouble so that an unset number has its own text form, the word held in
 * UnsetDesc, and exposes IsValueUnset for bindings.
 */
using System;
using System.Windows;

namespace Telvanex.Shared.Units
{
    // This class is used as a 'boxing' class for types that are not normally
    // 'nullable', so that they can be treated as nullable by database field
    // containers.
    public class QuantifiedValueOptType : QuantifiedValueT<NullableDouble>
    {
        /// <summary>
        /// Text written for a null value; FromUnitString also accepts an empty string as null.
        /// </summary>
        internal const string UnsetDesc = "empty";

        #region constructors

        public QuantifiedValueOptType(string title, NullableDouble t, SynchStrategies strategy = SynchStrategies.None)
                : base(title, t, strategy)
        {
            // no op
        }

        public QuantifiedValueOptType(string title, NullableDouble t, NullableDoubleRange r, SynchStrategies strategy = SynchStrategies.None)
            : base(title, t, r, strategy)
        {
            // no op
        }

        #endregion constructors

        public bool IsValueUnset { get; private set; }

        protected override NullableDouble FromUnitString(string unitString)
        {
            // Null input matches neither test and reaches double.Parse, which throws
            // ArgumentNullException.
            if ((unitString == string.Empty) || (unitString == UnsetDesc))
            {
                return NullableDouble.Null;
            }
            else
            {
                // Numbers are parsed here and written below with the current culture, so the text
                // round-trips only when both sides run under the same culture.
                return new NullableDouble(double.Parse(unitString));
            }
        }

        protected override string ToUnitString(NullableDouble t)
        {
            if (t.Data != null)
            {
                return t.Data.Value.ToString();
            }
            else
            {
                return UnsetDesc;
            }
        }

        /// <summary>
        /// Recomputes IsValueUnset by comparing the held value with NullableDouble.Null, then
        /// raises change notification for it so bound views update.
        /// </summary>
        protected override void AppliedValue()
        {
            IsValueUnset = (this.QuantifiedValue.CompareTo(NullableDouble.Null) == 0);
            NotifyPropertyChanged(nameof(IsValueUnset));
        }
    }
}
