/*
 * Holds the Range that derived validators check against and builds their shared result:
 * ValidateRange is valid inside the range and otherwise returns a message naming its bounds.
 * RangeMin and RangeMax each replace Range with a new one that keeps the other bound and any
 * increment, so each bound can be set on its own, for example from markup.
 */
using System;
using System.Windows.Controls;
using Telvanex.Shared.Units;

namespace Telvanex.PlateEditor.Controls.DataValidators {
    /// <summary>
    /// Validates numerical range of object value
    /// </summary>
    public abstract class RangeValidatorBase<T> : ValidationRule where T : struct, IComparable<T> {
        #region Constructors

        /// <summary>
        /// False means the rule does not run when the target is updated from the source.
        /// </summary>
        protected RangeValidatorBase(ValidationStep validationStep) : base(validationStep, false) { }

        protected RangeValidatorBase(Range<T> range, ValidationStep validationStep) : base(validationStep, false) {
            Range = range;
        }

        #endregion Constructors

        #region Properties

        public Range<T> Range { get; set; }

        public T RangeMin {
            get => Range.Min;

            set {
                if (Range.Increment.HasValue) {
                    Range = new Range<T>(value, Range.Max, Range.Increment.Value);
                } else {
                    Range = new Range<T>(value, Range.Max);
                }
            }
        }

        public T RangeMax {
            get => Range.Max;

            set {
                if (Range.Increment.HasValue) {
                    Range = new Range<T>(Range.Min, value, Range.Increment.Value);
                } else {
                    Range = new Range<T>(Range.Min, value);
                }
            }
        }

        /// <summary>
        /// Built on each read, so the message shows the current bounds, for example "between 0 and
        /// 100".
        /// </summary>
        protected ValidationResult InvalidResult => new ValidationResult(false, $"Value must be a number between {Range.Min} and {Range.Max}");
        #endregion

        #region Methods
        protected ValidationResult ValidateRange(T value) {
            if (Range.IsWithinRange(value)) {
                return ValidationResult.ValidResult;
            }
            return InvalidResult;
        }

        #endregion
    }
}
