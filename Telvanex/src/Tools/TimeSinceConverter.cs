/*
 * Turns a collection of database results and a current time into elapsed-time text for a
 * multi-binding. For example, it gives "+01:05:30", or "+2.03:00:00" once a day or more has
 * passed.
 */
using Telvanex.Data;
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace Telvanex.Tools
{
    public class TimeSinceConverter : IMultiValueConverter 
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length > 2)
            {
                throw new ArgumentException(
                    "Too many values. Only 2 are allowed.", "values");
            }

            // values[0] must be an ItemCollection of DBResultWrapper items, and values[1] must be
            // a DateTime; other types fail at the casts.
            var measurements = (ItemCollection)values[0];
            // The last item is treated as the newest. An empty collection yields empty text.
            if (measurements.Count == 0)
            {
                return string.Empty;
            }
            var last = ((DBResultWrapper)measurements[measurements.Count - 1]).InnerResult.Created;
            var now = (DateTime)values[1];
            TimeSpan diff = now - last;

            //format is days.hh:mm:ss
            var formatString = diff.Days >= 1 ? "d\\.hh\\:mm\\:ss" : "hh\\:mm\\:ss";

            return "+" + diff.ToString(formatString);
        }
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // One-way only; converting text back is not supported.
            throw new NotSupportedException();
        }
    }
}
