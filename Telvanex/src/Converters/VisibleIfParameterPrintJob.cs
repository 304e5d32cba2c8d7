/*
 * Shows an element only for values whose runtime type is exactly ParameterPrintJob or
 * ActionPrintJob, and collapses it otherwise.
 */
using Telvanex.Actions.Print3D; 
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Telvanex.Converters
{
    public class VisibleIfParameterPrintJob : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // GetType equality rather than an is check, so subclasses of either type yield
            // Collapsed, as does null.
            if (value?.GetType() == typeof(ParameterPrintJob))
            {
                return Visibility.Visible; 
            }
            else if(value?.GetType() == typeof(ActionPrintJob))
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
