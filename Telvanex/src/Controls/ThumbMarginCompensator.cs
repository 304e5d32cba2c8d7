/*
 * A one-way binding converter that turns a Thickness into a compensating margin.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Telvanex.Controls
{
    class ThumbMarginCompensator :IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is Thickness current))
            {
                return DependencyProperty.UnsetValue;
            }

            // Right is fixed at 4; for example (2, 1, 0, 3) gives (3, 3, 4, 1). Input that is not
            // a Thickness yields UnsetValue.
            return new Thickness(5 - current.Left, 4 - current.Top, 4, 4 - current.Bottom);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
