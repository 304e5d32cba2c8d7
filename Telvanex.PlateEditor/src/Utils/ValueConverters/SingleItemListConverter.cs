using System.Globalization;
using System.Windows.Data;

namespace Telvanex.PlateEditor.Utils.ValueConverters
{
    /// <summary>
    /// Makes a list of the one value, or an empty list for null, so that a single item can be
    /// the items of a tree.
    /// </summary>
    public class SingleItemListConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value == null ? Array.Empty<object>() : new[] { value };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
