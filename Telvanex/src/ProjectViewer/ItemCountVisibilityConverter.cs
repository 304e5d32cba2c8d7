/*
 * Shows an element only when the bound list has items; values that are not an IList give null, and
 * converting back throws.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Data;

namespace Telvanex.ProjectViewer;

public class ItemCountVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is not IList list) return null;
        return list.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
