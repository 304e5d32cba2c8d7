using System;
using System.Globalization;
using System.Windows.Data;

namespace Telvanex.ProjectViewer
{

    /// <summary> 
    /// Converter between a <see cref="TuningEnvironment"/> value and
    /// whether it contains the flag given as parameter. </summary>
    public class TuningEnvConverter : IValueConverter
    {

        /// <summary> Returns whether the value has the flag given as parameter. </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A zero flag always yields true. Value and parameter must both be TuningEnvironment;
            // anything else throws.
            return ((TuningEnvironment)value).HasFlag((TuningEnvironment)parameter);
        }
        /// <summary> Returns the parameter when the value is true. </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Checking replaces the whole value with this single flag; unchecking leaves the
            // source unchanged.
            if (value.Equals(true))
                return parameter;
            return Binding.DoNothing;
        }
    }
}
