/*
 * Turns a double magnification into a display label for a one-way binding; any other value,
 * including null, becomes null.
 */
using System;
using System.Windows.Data;

namespace Telvanex.Actions
{
	internal class ActualMagnificationConverter : IValueConverter
	{
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is double)
            {
                double actualMag = (double)value;                
	            // For 2.5 this yields "(corrected to 2.5x)", formatted with the current culture.
	            return "(corrected to " + actualMag.ToString() + "x)";
            }
            else
            {
                return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
	}
}
