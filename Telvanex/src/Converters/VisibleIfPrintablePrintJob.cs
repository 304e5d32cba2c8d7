/*
 * Shows an element only when the bound value's runtime type is exactly PrintJob; null and any
 * subclass of PrintJob yield Collapsed.
 */
using Telvanex.Actions.Print3D; 
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Telvanex.Converters
{
    public class VisibleIfPrintablePrintJob : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value?.GetType() == typeof(PrintJob))
            {
                return Visibility.Visible; 
            }
            else
            {
                return Visibility.Collapsed;
            } 
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
