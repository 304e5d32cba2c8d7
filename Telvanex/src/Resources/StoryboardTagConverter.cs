/*
 * Multiplies together every double among the bound values and returns the product, starting from
 * 1.0, so a binding with no doubles yields 1.0. Non-double values are skipped, and converting back
 * throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Telvanex.Resources
{
    public class StoryboardTagConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            double totalSpan = 1.0;

            for (int i = 0; i < values.Length; ++i)
            {
                if (values[i] is double)
                {
                    totalSpan *= (double)values[i];
                }
            }
            return totalSpan;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
