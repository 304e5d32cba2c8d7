using System;
using System.Windows.Data;

namespace Telvanex.Export
{
    /// <summary>
    /// Converts between <see cref="SpecExportOptions"/> and one checkbox per flag (the parameter).
    /// </summary>
    public class SpecOpsToBoolConverter : IValueConverter
    {
        /// <summary>
        /// The flags built up by ConvertBack; each call flips the parameter's flag.
        /// </summary>
        private SpecExportOptions target;

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            target = (SpecExportOptions)value;
            return target.HasFlag((SpecExportOptions)parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            target ^= (SpecExportOptions)parameter;
            return target;
        }
    }
}
