/*
 * Rejects null, empty or whitespace-only converted values; a value that is not a string also
 * counts as empty text.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.PlateEditor.Controls.DataValidators {
    /// <summary>
    /// Validates input is a non-empty string
    /// </summary>
    public class NonEmptyStringValidator : ValidationRule {
        #region Constructors

        /// <summary>
        /// The second argument makes the rule also run when the target is updated from the source.
        /// </summary>
        public NonEmptyStringValidator() : base(ValidationStep.ConvertedProposedValue, true) { }
        #endregion Constructors

        #region Methods

        public override ValidationResult Validate(object value, CultureInfo cultureInfo) {
            // UnsetValue passes, so a missing value is not reported as empty.
            if (value != DependencyProperty.UnsetValue && string.IsNullOrWhiteSpace(value as string)) { 
                return new ValidationResult(false, "Text cannot be empty");
            }
            return ValidationResult.ValidResult;
        }
        #endregion Methods
    }
}
