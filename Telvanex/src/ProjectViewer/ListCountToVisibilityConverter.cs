/*
 * Shows an element when the bound sequence of coordinate systems is non-empty; any other value,
 * including null, collapses it. Converting back is not supported.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace Telvanex.ProjectViewer
{
    public class ListCountToVisibilityConverter:IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var coordsyslist = value as IEnumerable<OscCoordSys>;
            // Count() enumerates the sequence when it is not a collection.
            var n = value is IEnumerable<OscCoordSys> ? coordsyslist.Count() : 0;
            return n > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
