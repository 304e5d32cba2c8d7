using System;
using System.Windows.Data;

namespace Telvanex.Export
{
    /// <summary>
    /// Value converter to convert between  <see cref="ThermalExportOptions"/> and checkboxes
    /// </summary>
    public class ThermalOpsToBoolConverter : IValueConverter
    {
        /// <summary>
        /// Holds the flags built up by ConvertBack across calls on this converter instance.
        /// </summary>
        private ThermalExportOptions target;

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Both value and parameter must be ThermalExportOptions; the casts throw otherwise,
            // including on null.
            return ((ThermalExportOptions)value).HasFlag((ThermalExportOptions)parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The incoming checkbox value is not read; each call flips the parameter's flag in the
            // stored state.
            target ^= (ThermalExportOptions)parameter;
            return target;
        }
    }
}
