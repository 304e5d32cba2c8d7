/*
 * Multi-binding converter that shows an element only when every bound value is a true bool and
 * collapses it otherwise; converting back is not supported.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Telvanex.Shared.Converters
{
    public class BooleanAndToVisibilityConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            for (int i = 0; i < values.Length; i++)
            {
                // Any non-bool value, such as null or DependencyProperty.UnsetValue, counts as
                // false, so {true, null} gives Collapsed.
                if (!(values[i] is bool) || !(bool)values[i])
                {
                    return (Visibility.Collapsed);
                }
            }
            // Also reached when values is empty, so zero bindings yield Visible.
            return Visibility.Visible;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
