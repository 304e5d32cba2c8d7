/*
 * Validates raw text as an int over the full int range, so any string int.TryParse accepts passes
 * and anything else fails, including values that overflow int.
 */
using System.Windows.Controls;
using Telvanex.Shared.Units;

namespace Telvanex.PlateEditor.Controls.DataValidators {
    /// <summary>
    /// Validates range of string value against specified named range
    /// </summary>
    public class IntRangeValidator : RangeConverterValidator<int> {
        #region Constructors

        public IntRangeValidator() : base(new Range<int>(int.MinValue, int.MaxValue)) { }

        #endregion Constructors

        #region Methods

        protected override bool TryConvert(string value, out int typedValue) {
            return int.TryParse(value, out typedValue);
        }

        #endregion Methods
    }
}
