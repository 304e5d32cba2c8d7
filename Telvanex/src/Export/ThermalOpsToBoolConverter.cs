/*
 * Lets a control bind to one flag of ThermalExportOptions. Convert reports whether the flag given
 * as the parameter is set and remembers the options, and ConvertBack toggles that flag in the
 * remembered options.
 */
using System;
using System.Windows.Data;

namespace Telvanex.Export
{
  public class ThermalOpsToBoolConverter : IValueConverter
  {
    /// <summary>
    /// This field is shared across calls, so ConvertBack is correct only right after a Convert of
    /// the current value on this instance.
    /// </summary>
    ThermalExportOptions target;

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      target = (ThermalExportOptions)value;
      return target.HasFlag((ThermalExportOptions)parameter);
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      // Flips the parameter flag in the options last read from the binding.
      target ^= (ThermalExportOptions)parameter;
      return target;
    }
  }
}
