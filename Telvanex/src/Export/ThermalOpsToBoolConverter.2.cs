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
        /// Holds the flags last seen by Convert, updated by ConvertBack on this converter instance.
        /// </summary>
        private ThermalExportOptions target;

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Both value and parameter must be ThermalExportOptions; the casts throw otherwise,
            // including on null.
            target = (ThermalExportOptions)value;
            return target.HasFlag((ThermalExportOptions)parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The incoming checkbox value sets or clears the parameter's flag in the
            // stored state.
            if (value is bool && (bool)value)
                target |= (ThermalExportOptions)parameter;
            else
                target &= ~(ThermalExportOptions)parameter;
            return target;
        }
    }
}
