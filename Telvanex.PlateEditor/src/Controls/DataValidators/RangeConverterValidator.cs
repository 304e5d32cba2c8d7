/*
 * Validates a raw proposed string by converting it to T and checking it against Range; if
 * ValidationStep is set to a later step, it instead range-checks values already of type T.
 * UnsetValue always passes, and anything that fails conversion, falls outside the range or has
 * another type gets the range message.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Telvanex.Shared.Units;

namespace Telvanex.PlateEditor.Controls.DataValidators {
    /// <summary>
    /// Validates range of string value against specified named range
    /// </summary>
    public class RangeConverterValidator<T> : RangeValidatorBase<T> where T : struct, IComparable<T>, IConvertible {
        #region Constructors

        public RangeConverterValidator(Range<T> range) : base(range, ValidationStep.RawProposedValue) { }

        #endregion Constructors

        #region Methods

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo) {
            if (value == DependencyProperty.UnsetValue) {
                return ValidationResult.ValidResult;
            }

            if (ValidationStep == ValidationStep.RawProposedValue) {
                // Example with a range of 1 to 10: "5" converts and passes, "12" converts but
                // falls through to InvalidResult, and "abc" fails conversion.
                if (TryConvert(value as string, out T val)) {
                    if (Range.IsWithinRange(val)) {
                        return ValidationResult.ValidResult;
                    }
                }
            } else if (value is T tValue) { 
                return ValidateRange(tValue);
            }
            return InvalidResult;

        }

        /// <summary>
        /// Format, overflow and cast failures (including a null input) are reported as a failed
        /// conversion.
        /// </summary>
        protected virtual bool TryConvert(string value, out T typedValue) {
            try {
                // Convert.ChangeType parses with the current culture.
                typedValue = (T)Convert.ChangeType(value, typeof(T));
                return true;
            } catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is InvalidCastException) {
                typedValue = default;
                return false;
            }
        }
        #endregion Methods
    }
}
