namespace Telvanex.ProjectViewer
{
    #region Using directives.
    using System;
    using System.Windows.Data;
    #endregion

    /// <summary>
    /// Class for converting the shape of a plot to a boolean.
    /// </summary>
    public class ShapeToBooleanConverter : IValueConverter
    {
        /// <summary>
        /// Converts a value.
        /// </summary>
        /// <param name="value">The value produced by the binding source.</param>
        /// <param name="targetType">The type of the binding target property.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>
        /// A converted value. If the method returns null, the valid null value is used.
        /// </returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The casts throw if value or parameter is not a PlotShapes. HasFlag is true when
            // every bit of parameter is set in value, so a zero parameter always gives true.
            return ((PlotShapes)value).HasFlag((PlotShapes)parameter);
        }

        /// <summary>
        /// Converts a value.
        /// In this case: translates the boolean to the corresponding flag.
        /// </summary>
        /// <param name="value">The value produced by the binding source.</param>
        /// <param name="targetType">The type of the binding target property.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>
        /// A converted value. If the method returns null, the valid null value is used.
        /// </returns>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only a checked box writes back, and it writes the parameter flag alone, replacing
            // the whole value rather than adding the bit. Unchecking leaves the source unchanged.
            if (!value.Equals(true))
            {
                return Binding.DoNothing;
            }

            return parameter;
        }
    }
}
