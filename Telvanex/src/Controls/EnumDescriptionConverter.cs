/*
 * Shows enum values in WPF bindings by their description text and passes any other value through
 * unchanged; the conversion only runs one way.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Telvanex.Shared;

namespace Telvanex.Controls
{
    /// <summary>
    /// Shows an enum value by its EnumDescription.
    /// </summary>
    public class EnumDescriptionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any value that is not an enum, null included, comes back as it is.
            return value is Enum e ? EnumHelper.GetDescription(e) : value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
