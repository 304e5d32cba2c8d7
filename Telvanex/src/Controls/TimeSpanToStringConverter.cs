using System;
using System.Globalization;
using System.Windows.Data;

namespace Telvanex.Controls
{
    /// <summary>
    /// Converts a time span to a whole number followed by a indicator of the order of magnitude
    /// This is only suitable as a display aid, helping the user to quickly get a sense of how long an operation takes
    /// </summary>
    [ValueConversion(typeof(TimeSpan?), typeof(string))]
    public class TimeSpanToStringConverter :IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or non-TimeSpan values show as an empty string.
            if (!(value is TimeSpan span))
            {
                return string.Empty;
            }

            return Convert(span);
        }

        private string Convert(TimeSpan value)
        {
            // Uses the seconds component, so 30.9 s shows "30s". Negative spans also land here.
            // Spans from 31 s up to 60 s show "< 1m".
            if (value.TotalSeconds < 31)
            {
                return $"{value.Seconds}s";
            }

            // 10,000,000 ticks per second, so the limits are 60 s, 1 h and 1 day.
            if (value.Ticks < 600000000L)
            {
                return "< 1m";
            }

            if (value.Ticks < 36000000000L)
            {
                // Whole minutes, truncated, so 59 min 50 s shows "59m".
                return $"{value.Minutes}m";
            }

            if (value.Ticks < 864000000000L)
            {
                // 2 h 04 min shows "2h", 2 h 34 min shows "2.5h", and 2 h 35 min shows "3h".
                return RoundHalfHours(value.Hours, value.Minutes) + "h";
            }

            // A day or more shows only whole days, so 1 day 20 h shows "> 1d".
            return $"> {value.Days}d";
        }

        // Minutes are rounded to half or whole hours, so that stacked-up durations
        // sum up to a predictable value.
        // Precise estimates are impossible anyway because we don't know how much prep actions take
        private static string RoundHalfHours(int hours, int minutes)
        {
            if (minutes < 5)
            {
                return hours.ToString();
            }

            if (minutes < 35)
            {
                return $"{hours}.5";
            }

            return (hours + 1).ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
