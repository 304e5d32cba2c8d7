/*
 * Range-checks an already converted value: UnsetValue passes, a value of type T is checked against
 * Range, and anything else, including null, gets the range message.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Telvanex.Shared.Units;

namespace Telvanex.PlateEditor.Controls.DataValidators {
    /// <summary>
    /// Validates numerical range of object value
    /// </summary>
    public class RangeValidator<T> : RangeValidatorBase<T> where T : struct, IComparable<T> {
        #region Constructors

        public RangeValidator() : base(ValidationStep.ConvertedProposedValue) {}

        #endregion Constructors

        #region Methods

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo) {
            if (value == DependencyProperty.UnsetValue) { 
                return ValidationResult.ValidResult;
            }

            if (value is T tValue) { 
                return ValidateRange(tValue);
            }
            return InvalidResult;
        }
        #endregion Methods
    }
}
