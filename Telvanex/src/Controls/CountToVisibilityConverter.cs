/*
 * A one-way binding converter that shows an element only when the bound value is a collection
 * holding at least one item.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace Telvanex.Controls
{
    public class CountToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            IEnumerable collection = value as IEnumerable;
            // Any stops at the first item, so a long sequence is not counted; null or a
            // non-enumerable value yields Collapsed, while a non-empty string counts as a
            // collection and yields Visible.
            if (collection != null && collection.Cast<Object>().Any()) 
            {
                return Visibility.Visible;
            }
            return Visibility.Collapsed;

        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
