using System;
using System.Windows.Data;

namespace Telvanex.Export
{
  public class ThermalOpsToBoolConverter : IValueConverter
  {
    ThermalExportOptions target;

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      // Checked when the bound options contain the flag given as the converter parameter.
      return ((ThermalExportOptions)value).HasFlag((ThermalExportOptions)parameter);
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      // Flips the parameter flag in this converter's own state, which all check boxes using this
      // resource share.
      target ^= (ThermalExportOptions)parameter;
      return target;
    }
  }
}
