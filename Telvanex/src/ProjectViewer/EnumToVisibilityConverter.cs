/*
 * Shows a control only when the ControlVisibility value includes the flag given as the binding
 * parameter and collapses it otherwise; ConvertBack returns the parameter only for true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Telvanex.ProjectViewer
{
  public class EnumToVisibilityConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      return ((ControlVisibility) value).HasFlag((ControlVisibility) parameter) ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      return !value.Equals(true) ? Binding.DoNothing : parameter;
    }
  }
}
