/*
 * Maps a PlotDomains value to whether it includes the flag passed as the binding parameter; a true
 * value writes that flag back.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Telvanex.ProjectViewer
{
  public class DomainToBooleanConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      return ((PlotDomains) value).HasFlag((PlotDomains) parameter);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      return !value.Equals(true) ? Binding.DoNothing : parameter;
    }
  }
}
