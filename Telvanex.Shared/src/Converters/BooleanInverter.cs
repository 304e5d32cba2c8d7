/*
 * Binding converter that negates a bool in both directions, so it also works on two-way bindings.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Telvanex.Shared.Converters
{
    [ValueConversion(typeof(bool), typeof(bool))]
    public class BooleanInverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null or non-bool input becomes false before negation, so it converts to true.
            return !(value as bool?).GetValueOrDefault();
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Negation undoes itself, so converting back reuses Convert.
            return Convert(value, targetType, parameter, culture);
        }
    }
}
