/*
 * Maps a boolean to visibility in inverted form: true collapses the element and false shows it,
 * for one-way bindings only.
 */
using System;
using System.Windows.Data;
using System.Windows;

namespace Telvanex.ProjectViewer
{
    public class InverseBoolVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                // Null returns the boolean false rather than a Visibility value.
                return false;
            }
            else
            {
                // A non-null value that is not a bool throws InvalidCastException here.
                bool isCollapsed = (bool)value;
                return isCollapsed ? Visibility.Collapsed : Visibility.Visible;
            }
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
